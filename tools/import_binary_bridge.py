"""Binary import bridge of 015 Data (BinaryImport, DatabentoImport).

--request <binary-request.json>: converts one Parquet or DBN source into the CSV payload and the
conversion receipt that BinaryImport.ReadEvidence checks.
--inspect-dbn <path>: prints the DbnInspection JSON of a DBN file's header.
Bad input exits 1 with a one-line message on stderr.
"""
import csv
import datetime
import decimal
import hashlib
import io
import json
import os
import sys

BRIDGE_VERSION = "welvitor-binary-bridge-1"
EXACT = "exact-100ns-required"
FLOOR = "floor-to-100ns-retain-original-ns-and-source-order"
NANOSECONDS = {"s": 1_000_000_000, "ms": 1_000_000, "us": 1_000, "ns": 1}
EPOCH = datetime.datetime(1970, 1, 1)


class BridgeError(Exception):
    pass


def file_hash(path):
    digest = hashlib.sha256()
    with open(path, "rb") as stream:
        for block in iter(lambda: stream.read(1 << 20), b""):
            digest.update(block)
    return digest.hexdigest()


def timestamp_text(ns, floor, utc):
    """ISO text in 100 ns ticks; finer timestamps fail unless the floor policy was chosen."""
    if ns % 100 and not floor:
        raise BridgeError(f"Timestamp {ns} ns is finer than 100 ns; allow sub-tick normalization to floor it.")
    seconds, ticks = divmod(ns // 100, 10_000_000)
    text = (EPOCH + datetime.timedelta(seconds=seconds)).strftime("%Y-%m-%dT%H:%M:%S") + f".{ticks:07d}"
    return text + "Z" if utc else text


def number_text(value):
    """Plain decimal text without an exponent, so the catalogue reads the exact value."""
    if isinstance(value, bool):
        return "true" if value else "false"
    if isinstance(value, (float, decimal.Decimal)):
        return format(decimal.Decimal(str(value)), "f")
    return str(value)


def price_text(value, undefined):
    """DBN prices are fixed-point 1e-9; an undefined price keeps the UNDEF_PRICE sentinel."""
    if value == undefined:
        return "UNDEF_PRICE"
    return format(decimal.Decimal(value).scaleb(-9).normalize(), "f")


class Payload:
    """The CSV payload, written within the request's limits."""

    def __init__(self, request):
        self.request = request
        self.stream = open(request["payloadPath"], "x", encoding="utf-8", newline="")
        self.bytes = 0
        self.rows = -1

    def write(self, fields):
        if len(fields) > self.request["maximumFields"]:
            raise BridgeError("The source has more columns than MaximumFields.")
        line = io.StringIO()
        csv.writer(line, lineterminator="\n").writerow(fields)
        text = line.getvalue()
        if len(text) - 1 > self.request["maximumRecordCharacters"]:
            raise BridgeError("A converted record exceeds MaximumRecordCharacters.")
        self.bytes += len(text.encode("utf-8"))
        self.rows += 1
        if self.bytes > self.request["maximumPayloadBytes"]:
            raise BridgeError("The converted payload exceeds MaximumPayloadBytes.")
        if self.rows > self.request["maximumRows"]:
            raise BridgeError("The source has more rows than MaximumRows.")
        self.stream.write(text)



def convert_parquet(request, payload, floor):
    import pyarrow as pa
    import pyarrow.parquet as pq
    source = pq.ParquetFile(request["sourcePath"])
    fields = list(source.schema_arrow)
    stamps = {i: field.type for i, field in enumerate(fields) if pa.types.is_timestamp(field.type)}
    extra = [f"_qr_{fields[i].name}_ns" for i in stamps] if floor else []
    payload.write([field.name for field in fields] + ["_qr_source_row"] + extra)
    row = 0
    for batch in source.iter_batches(batch_size=65536):
        columns = []
        for i in range(len(fields)):
            column = batch.column(i)
            if i in stamps:
                scale = NANOSECONDS[stamps[i].unit]
                columns.append([None if v is None else v * scale for v in column.cast(pa.int64()).to_pylist()])
            else:
                columns.append(column.to_pylist())
        for values in zip(*columns):
            row += 1
            cells = []
            for i, value in enumerate(values):
                if value is None:
                    cells.append("")
                elif i in stamps:
                    cells.append(timestamp_text(value, floor, stamps[i].tz is not None))
                elif isinstance(value, bytes):
                    try:
                        cells.append(value.decode("utf-8"))
                    except UnicodeDecodeError:
                        raise BridgeError(f"Column {fields[i].name} holds binary values that are not UTF-8 text.")
                else:
                    cells.append(number_text(value))
            nanoseconds = ["" if values[i] is None else str(values[i]) for i in stamps] if floor else []
            payload.write(cells + [str(row)] + nanoseconds)
    return {"pyarrow": pa.__version__}


def mbo_quotes(undefined):
    """The book of resting orders by id, with their sizes summed per side and price; a quote row of its top at the last
    record of each event (F_LAST) while both a best bid and a best ask stand, else None."""
    orders, levels = {}, {}

    def rest(order, sign):
        levels[order[:2]] = levels.get(order[:2], 0) + sign * order[2]
        if not levels[order[:2]]:
            del levels[order[:2]]

    def quote(r):
        if r.action == "R":
            orders.clear()
            levels.clear()
        elif r.action in ("A", "M", "C"):
            old = orders.pop(r.order_id, None)
            new = (old and (old[0], old[1], old[2] - r.size)) if r.action == "C" else (r.side, r.price, r.size)
            if old:
                rest(old, -1)
            if new and new[2] > 0:
                orders[r.order_id] = new
                rest(new, 1)
        bids = [price for side, price in levels if side == "B"]
        asks = [price for side, price in levels if side == "A"]
        if not r.flags & 0x80 or not bids or not asks:
            return None
        bid, ask = max(bids), min(asks)
        return [price_text(bid, undefined), price_text(ask, undefined), levels["B", bid], levels["A", ask]]
    return quote


def dbn_columns(schema, undefined):
    if schema == "mbo":
        return ["bid", "ask", "bidSize", "askSize"], mbo_quotes(undefined)
    if schema == "trades":
        return ["price", "volume"], lambda r: [price_text(r.price, undefined), r.size]
    if schema in ("mbp-1", "tbbo", "bbo-1s", "bbo-1m"):
        return ["bid", "ask", "bidSize", "askSize"], lambda r: [
            price_text(r.levels[0].bid_px, undefined), price_text(r.levels[0].ask_px, undefined),
            r.levels[0].bid_sz, r.levels[0].ask_sz]
    if schema.startswith("ohlcv-"):
        return ["open", "high", "low", "close", "volume"], lambda r: [
            price_text(r.open, undefined), price_text(r.high, undefined), price_text(r.low, undefined),
            price_text(r.close, undefined), r.volume]
    raise BridgeError(f"DBN schema {schema} has no CSV conversion.")


def convert_dbn(request, payload, floor):
    import databento
    import databento_dbn
    store = databento.DBNStore.from_file(request["sourcePath"])
    schema = str(store.metadata.schema)
    instrument = request["dbnInstrumentId"]
    received = request.get("timestampSource") == "ts_recv"
    if received and schema.startswith("ohlcv-"):
        raise BridgeError("DBN bars carry no receive timestamp.")
    columns, values = dbn_columns(schema, databento_dbn.UNDEF_PRICE)
    payload.write(["timestamp"] + columns + ["instrument_id", "_source_timestamp_ns", "_source_sequence"])
    for row, record in enumerate(store, 1):
        cells = values(record) if record.instrument_id == instrument else None
        if cells is None:
            continue
        ns = record.ts_recv if received else record.ts_event
        payload.write([timestamp_text(ns, floor, True)] + cells + [record.instrument_id, ns, row])
    return {"databento": databento.__version__, "databento-dbn": databento_dbn.__version__}


def convert(request_path):
    with open(request_path, encoding="utf-8") as stream:
        request = json.load(stream)
    source, fmt = request["sourcePath"], request["format"]
    if os.path.getsize(source) > request["maximumSourceBytes"]:
        raise BridgeError("The source exceeds MaximumSourceBytes.")
    floor = bool(request["allowSubTickNormalization"])
    payload = Payload(request)
    try:
        if fmt == "Parquet":
            versions = convert_parquet(request, payload, floor)
        elif fmt == "DbnZstd":
            versions = convert_dbn(request, payload, floor)
        else:
            raise BridgeError(f"Format {fmt} is not a binary import format.")
    finally:
        payload.stream.close()
    if payload.rows < 1:
        raise BridgeError("The source holds no rows to import.")
    receipt = {
        "schemaVersion": 1,
        "bridgeVersion": BRIDGE_VERSION,
        "bridgeSha256": file_hash(os.path.abspath(__file__)),
        "format": fmt,
        "sourceSha256": file_hash(source),
        "payloadSha256": file_hash(request["payloadPath"]),
        "payloadBytes": os.path.getsize(request["payloadPath"]),
        "rows": payload.rows,
        "versions": versions,
        "timestampPolicy": FLOOR if floor else EXACT,
        "dbnInstrumentId": request.get("dbnInstrumentId"),
        "timestampSource": request.get("timestampSource"),
        "allowSubTickNormalization": floor,
    }
    with open(request["receiptPath"], "x", encoding="utf-8") as stream:
        json.dump(receipt, stream)


def inspect_dbn(path):
    import databento
    import databento_dbn
    metadata = databento.DBNStore.from_file(path).metadata
    symbols = []
    for raw, intervals in sorted(metadata.mappings.items()):
        for interval in intervals:
            pair = {"symbol": raw, "instrumentId": int(interval["symbol"])} if interval["symbol"].isdigit() else None
            if pair and pair not in symbols:
                symbols.append(pair)
    print(json.dumps({
        "schemaVersion": 1,
        "bridgeVersion": BRIDGE_VERSION,
        "bridgeSha256": file_hash(os.path.abspath(__file__)),
        "sourceSha256": file_hash(path),
        "versions": {"databento": databento.__version__, "databento-dbn": databento_dbn.__version__},
        "dataset": metadata.dataset,
        "schema": str(metadata.schema),
        "startUtc": timestamp_text(metadata.start, True, True),
        "endUtc": None if metadata.end is None else timestamp_text(metadata.end, True, True),
        "symbols": symbols,
    }))


def main(arguments):
    if len(arguments) != 2 or arguments[0] not in ("--request", "--inspect-dbn"):
        raise BridgeError("Usage: import_binary_bridge.py --request <binary-request.json> | --inspect-dbn <path>")
    if arguments[0] == "--request":
        convert(arguments[1])
    else:
        inspect_dbn(arguments[1])


if __name__ == "__main__":
    try:
        main(sys.argv[1:])
    except Exception as error:
        print(" ".join(f"{type(error).__name__}: {error}".split()), file=sys.stderr)
        sys.exit(1)
