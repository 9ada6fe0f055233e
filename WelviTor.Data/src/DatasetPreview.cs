namespace WelviTor.Data;

/// <summary>One decoded preview record and its source JSON object.</summary>
public sealed record DatasetPreviewRow(int Record, string Json, Dictionary<string, string> Fields);

/// <summary>Bounded decoded head rows for a retained dataset.</summary>
public sealed record DatasetHeadPreview(DatasetManifest Manifest, DatasetPreviewRow[] Records, long BytesRead);
