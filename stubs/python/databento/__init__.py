# Stand-in for the databento package, used by tools/import_binary_bridge.py where the real package is not installed.
# DBNStore.from_file reads a zstd-compressed or plain DBN file; records are decoded by the databento_dbn stand-in.
import struct

import databento_dbn

__version__ = "0.86.0"

_ZSTD_MAGIC = b"\x28\xb5\x2f\xfd"


def _read_exact(stream, size, what):
    data = b""
    while len(data) < size:
        chunk = stream.read(size - len(data))
        if not chunk:
            raise ValueError(f"DBN file ends inside its {what}")
        data += chunk
    return data


class DBNStore:
    def __init__(self, path):
        self._path = str(path)
        with self._open() as stream:
            self.metadata = self._read_metadata(stream)

    @classmethod
    def from_file(cls, path):
        return cls(path)

    def _open(self):
        with open(self._path, "rb") as probe:
            head = probe.read(4)
        if head[:3] == b"DBN":
            return open(self._path, "rb")
        # A zstd frame, or a skippable frame (magic 0x184D2A50..5F) that may precede it.
        if head == _ZSTD_MAGIC or (len(head) == 4 and head[1:] == b"\x2a\x4d\x18" and head[0] & 0xF0 == 0x50):
            import zstandard
            return zstandard.ZstdDecompressor().stream_reader(open(self._path, "rb"), read_across_frames=True)
        raise ValueError(f"{self._path} is neither a DBN file nor a zstd-compressed DBN file")

    @staticmethod
    def _read_metadata(stream):
        prefix = _read_exact(stream, 8, "metadata header")
        if prefix[:3] != b"DBN":
            raise ValueError("decompressed data is not DBN: it does not start with the DBN signature")
        if prefix[3] not in (1, 2, 3):
            raise ValueError(f"unsupported DBN version {prefix[3]}")
        (length,) = struct.unpack_from("<I", prefix, 4)
        return databento_dbn.Metadata(prefix[3], _read_exact(stream, length, "metadata header"))

    def __iter__(self):
        with self._open() as stream:
            self._read_metadata(stream)
            pending = b""
            while True:
                chunk = stream.read(1 << 20)
                if not chunk:
                    break
                pending += chunk
                pos = 0
                while pos < len(pending):
                    size = pending[pos] * 4
                    if size < 16:
                        raise ValueError(f"DBN record length {size} is shorter than its 16-byte header")
                    if pos + size > len(pending):
                        break
                    record = databento_dbn._decode(pending[pos:pos + size])
                    pos += size
                    if record is not None:
                        yield record
                pending = pending[pos:]
            if pending:
                raise ValueError("DBN file ends inside a record")
