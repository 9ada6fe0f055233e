# Stand-in for pyarrow.parquet, used by the import bridge (tools/import_binary_bridge.py) where the real pyarrow is
# not installed. It decodes flat Parquet files from their bytes, following the Apache Parquet format specification.
"""ParquetFile: footer, schema and column-chunk pages; SNAPPY and ZSTD need python3-snappy and python3-zstandard."""

import datetime
import decimal
import gzip
import struct

from . import Array, DataType, Field, RecordBatch, Schema, TimestampType

_MAGIC = b"PAR1"
_PHYSICAL = ["BOOLEAN", "INT32", "INT64", "INT96", "FLOAT", "DOUBLE", "BYTE_ARRAY", "FIXED_LEN_BYTE_ARRAY"]
_CODECS = ["UNCOMPRESSED", "SNAPPY", "GZIP", "LZO", "BROTLI", "LZ4", "ZSTD", "LZ4_RAW"]
_CONVERTED = ("UTF8 MAP MAP_KEY_VALUE LIST ENUM DECIMAL DATE TIME_MILLIS TIME_MICROS TIMESTAMP_MILLIS TIMESTAMP_MICROS UINT_8 "
              "UINT_16 UINT_32 UINT_64 INT_8 INT_16 INT_32 INT_64 JSON BSON INTERVAL").split()
_LOGICAL = {1: "STRING", 2: "MAP", 3: "LIST", 4: "ENUM", 5: "DECIMAL", 6: "DATE", 7: "TIME", 8: "TIMESTAMP", 10: "INTEGER",
            11: "UNKNOWN", 12: "JSON", 13: "BSON", 14: "UUID", 15: "FLOAT16"}
_ENCODINGS = {0: "PLAIN", 2: "PLAIN_DICTIONARY", 3: "RLE", 4: "BIT_PACKED", 5: "DELTA_BINARY_PACKED",
              6: "DELTA_LENGTH_BYTE_ARRAY", 7: "DELTA_BYTE_ARRAY", 8: "RLE_DICTIONARY", 9: "BYTE_STREAM_SPLIT"}
_PLAIN, _PLAIN_DICTIONARY, _RLE, _RLE_DICTIONARY = 0, 2, 3, 8
_UNIX_JULIAN_DAY, _NANOS_PER_DAY = 2440588, 86400 * 10**9
_UNIX_EPOCH_DATE = datetime.date(1970, 1, 1)


class _Thrift:
    """Reader of the Thrift compact protocol; a struct becomes a dict keyed by field id."""

    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def byte(self):
        self.pos += 1
        return self.data[self.pos - 1]

    def varint(self):
        result = shift = 0
        while True:
            b = self.byte()
            result |= (b & 0x7F) << shift
            if b < 0x80:
                return result
            shift += 7

    def zigzag(self):
        n = self.varint()
        return (n >> 1) ^ -(n & 1)

    def value(self, kind):
        if kind in (1, 2):  # a boolean field carries its value in the type
            return kind == 1
        if kind == 3:
            return struct.unpack("<b", bytes([self.byte()]))[0]
        if kind in (4, 5, 6):
            return self.zigzag()
        if kind == 7:
            self.pos += 8
            return struct.unpack_from("<d", self.data, self.pos - 8)[0]
        if kind == 8:
            n = self.varint()
            self.pos += n
            return bytes(self.data[self.pos - n:self.pos])
        if kind in (9, 10):  # list, set
            header = self.byte()
            size, element = header >> 4, header & 0x0F
            if size == 15:
                size = self.varint()
            if element in (1, 2):
                return [self.byte() == 1 for _ in range(size)]
            return [self.value(element) for _ in range(size)]
        if kind == 11:  # map
            size = self.varint()
            kinds = self.byte() if size else 0
            return dict((self.value(kinds >> 4), self.value(kinds & 0x0F)) for _ in range(size))
        if kind == 12:
            return self.struct()
        raise ValueError(f"damaged Thrift data (type {kind})")

    def struct(self):
        fields, last = {}, 0
        while True:
            header = self.byte()
            if header == 0:
                return fields
            last = last + (header >> 4) if header >> 4 else self.zigzag()
            fields[last] = self.value(header & 0x0F)


class _Column:
    """One leaf of a flat schema: its physical type, Arrow type and whether it may hold nulls."""

    def __init__(self, element):
        self.name = element.get(4, b"").decode("utf-8")
        self.physical = _PHYSICAL[element[1]] if element.get(1, -1) in range(8) else None
        self.optional = element.get(3) == 1
        self.length, self.scale = element.get(2), element.get(7, 0)  # FIXED_LEN_BYTE_ARRAY size, legacy DECIMAL scale
        self.type = self._arrow_type(element.get(6), element.get(10) or {}, element.get(8))
        self.unsigned_bits = 0
        if str(self.type).startswith("uint"):
            self.unsigned_bits = 32 if self.physical == "INT32" else 64

    def _arrow_type(self, converted, logical, precision):
        p = self.physical
        annotation = " ".join(_LOGICAL.get(k, f"logical type {k}") for k in logical) or (
            _CONVERTED[converted] if converted in range(len(_CONVERTED)) else "")
        unsupported = ValueError(f"column '{self.name}' ({p} {annotation}".rstrip() + ") is not supported by this reader")
        if p == "INT96":
            return TimestampType("ns")
        if p == "INT64" and 8 in logical:  # TIMESTAMP(isAdjustedToUTC, unit)
            unit = {1: "ms", 2: "us", 3: "ns"}.get(next(iter(logical[8].get(2) or {}), None))
            if unit is None:
                raise unsupported
            return TimestampType(unit, "UTC" if logical[8].get(1) else None)
        if p == "INT64" and converted in (9, 10) and not logical:  # legacy TIMESTAMP_MILLIS / TIMESTAMP_MICROS
            return TimestampType("ms" if converted == 9 else "us", "UTC")
        if p == "BYTE_ARRAY" and (1 in logical or converted == 0):
            return DataType("string")
        if p in ("INT32", "INT64") and 10 in logical:  # INTEGER(bitWidth, isSigned)
            return DataType(("" if logical[10].get(2, True) else "u") + f"int{logical[10].get(1, 64)}")
        if p in ("INT32", "INT64") and converted in range(11, 19) and not logical:  # UINT_8 .. INT_64
            return DataType(["uint8", "uint16", "uint32", "uint64", "int8", "int16", "int32", "int64"][converted - 11])
        if p == "INT32" and (6 in logical or converted == 6 and not logical):  # DATE: days since 1970-01-01
            return DataType("date32[day]")
        if p in ("INT32", "INT64", "FIXED_LEN_BYTE_ARRAY") and (5 in logical or converted == 5 and not logical):
            if 5 in logical:  # DECIMAL(scale, precision) supersedes the legacy scale and precision
                self.scale, precision = logical[5].get(1, 0), logical[5].get(2)
            return DataType(f"decimal128({precision}, {self.scale})")
        if logical or converted is not None:
            raise unsupported
        plain = {"BOOLEAN": "bool", "INT32": "int32", "INT64": "int64", "FLOAT": "float", "DOUBLE": "double",
                 "BYTE_ARRAY": "binary"}
        if p not in plain:
            raise unsupported
        return DataType(plain[p])

    def convert(self, values):
        """Turns decoded physical values into the Python values of the Arrow type."""
        if str(self.type) == "string":
            try:
                return [v.decode("utf-8") for v in values]
            except UnicodeDecodeError:
                raise ValueError("a string value is not valid UTF-8") from None
        if self.unsigned_bits:
            return [v & ((1 << self.unsigned_bits) - 1) for v in values]
        if str(self.type) == "date32[day]":
            return [_UNIX_EPOCH_DATE + datetime.timedelta(days=v) for v in values]
        if str(self.type).startswith("decimal"):  # unscaled integers, big-endian in a byte array
            if self.physical == "FIXED_LEN_BYTE_ARRAY":
                values = [int.from_bytes(v, "big", signed=True) for v in values]
            return [decimal.Decimal(f"{n}E{-self.scale}") for n in values]
        return values


class ParquetFile:
    def __init__(self, source):
        self._path = source
        with open(source, "rb") as f:
            f.seek(0, 2)
            size = f.tell()
            f.seek(0)
            head = f.read(4)
            f.seek(max(size - 8, 0))
            tail = f.read(8)
            if size < 12 or head != _MAGIC or tail[4:] != _MAGIC:
                raise ValueError(f"{source} is not a Parquet file (PAR1 magic bytes not found)")
            length = struct.unpack("<I", tail[:4])[0]
            if length > size - 12:
                raise ValueError(f"{source} has a damaged Parquet footer (length {length})")
            f.seek(size - 8 - length)
            footer = f.read(length)
        try:
            meta = _Thrift(footer).struct()
            elements, self._row_groups = meta[2], meta.get(4, [])
            leaves = elements[1:]
            nested = elements[0].get(5, 0) != len(leaves) or any(e.get(5) or e.get(3) == 2 or 1 not in e for e in leaves)
        except (ValueError, IndexError, KeyError, TypeError, AttributeError, struct.error) as e:
            raise ValueError(f"{source} has a damaged Parquet footer ({type(e).__name__})") from None
        if nested:
            raise ValueError(f"{source} has a nested or repeated Parquet schema; only flat columns are supported")
        try:
            self._columns = [_Column(e) for e in leaves]
        except ValueError as e:
            raise ValueError(f"{source}: {e}") from None
        self.schema_arrow = Schema(Field(c.name, c.type) for c in self._columns)

    def iter_batches(self, batch_size=65536):
        with open(self._path, "rb") as f:
            for group in self._row_groups:
                rows, chunks = group.get(3, 0), group.get(1, [])
                if len(chunks) != len(self._columns):
                    raise ValueError(f"{self._path}: a row group has {len(chunks)} column chunks, "
                                     f"expected {len(self._columns)}")
                data = [self._read_chunk(f, column, chunk, rows) for column, chunk in zip(self._columns, chunks)]
                for start in range(0, rows, batch_size):
                    yield RecordBatch([Array(c.type, d[start:start + batch_size]) for c, d in zip(self._columns, data)])

    def _read_chunk(self, f, column, chunk, rows):
        try:
            meta = chunk[3]
            if chunk.get(1):
                raise ValueError("the column chunk is stored outside the file, which is not supported")
            start = meta[11] if meta.get(11) and meta[11] < meta[9] else meta[9]
            f.seek(start)
            codec = _CODECS[meta[4]] if meta[4] in range(8) else str(meta[4])
            values = _decode_chunk(f.read(meta[7]), column, codec, meta[5])
        except ValueError as e:
            raise ValueError(f"{self._path}: column '{column.name}': {e}") from None
        except (IndexError, KeyError, TypeError, AttributeError, struct.error, EOFError) as e:
            raise ValueError(f"{self._path}: column '{column.name}' has damaged pages ({type(e).__name__})") from None
        if len(values) != rows:
            raise ValueError(f"{self._path}: column '{column.name}' has {len(values)} values in a row group of {rows} rows")
        return values


def _decode_chunk(data, column, codec, count):
    values, dictionary, pos = [], None, 0
    while len(values) < count and pos < len(data):
        reader = _Thrift(data, pos)
        header = reader.struct()
        kind, size = header[1], header[3]
        page, pos = data[reader.pos:reader.pos + size], reader.pos + size
        if kind == 2:  # dictionary page
            dictionary = column.convert(_plain(_decompress(codec, page, header[2]), 0, column.physical, header[7][1],
                                               column.length))
        elif kind == 0:  # data page v1: levels and values compressed together
            h = header[5]
            body, at, defined = _decompress(codec, page, header[2]), 0, None
            if column.optional:
                if h[3] != _RLE:
                    raise ValueError(f"definition level encoding {_ENCODINGS.get(h[3], h[3])} is not supported by this reader")
                length = struct.unpack_from("<I", body, 0)[0]
                defined, at = _hybrid(body, 4, 4 + length, 1, h[1]), 4 + length
            values += _page_values(body, at, column, h[2], h[1], defined, dictionary)
        elif kind == 3:  # data page v2: levels uncompressed before the (maybe compressed) values
            h = header[8]
            repeated, levels = h.get(6, 0), h[5]
            defined = _hybrid(page, repeated, repeated + levels, 1, h[1]) if column.optional else None
            body = page[repeated + levels:]
            if h.get(7, True) and body:
                body = _decompress(codec, body, header[2] - repeated - levels)
            values += _page_values(body, 0, column, h[4], h[1], defined, dictionary)
    return values


def _page_values(body, at, column, encoding, count, defined, dictionary):
    present = count - defined.count(0) if defined is not None else count
    if encoding == _PLAIN:
        found = column.convert(_plain(body, at, column.physical, present, column.length))
    elif encoding in (_PLAIN_DICTIONARY, _RLE_DICTIONARY):
        if dictionary is None:
            raise ValueError("dictionary indices without a dictionary page")
        found = [dictionary[i] for i in _hybrid(body, at + 1, len(body), body[at], present)] if present else []
    elif encoding == _RLE and column.physical == "BOOLEAN":
        length = struct.unpack_from("<I", body, at)[0]
        found = [v == 1 for v in _hybrid(body, at + 4, at + 4 + length, 1, present)]
    else:
        raise ValueError(f"value encoding {_ENCODINGS.get(encoding, encoding)} is not supported by this reader")
    if defined is None:
        return found
    values = iter(found)
    return [next(values) if level else None for level in defined]


def _hybrid(data, pos, end, width, count):
    """The RLE / bit-packed hybrid: runs of one repeated value, or groups of 8 values packed LSB first."""
    out, mask, size = [], (1 << width) - 1, (width + 7) // 8
    while len(out) < count and pos < end:
        reader = _Thrift(data, pos)
        header = reader.varint()
        pos = reader.pos
        if header & 1:
            for _ in range(header >> 1):
                group = int.from_bytes(data[pos:pos + width], "little")
                out.extend((group >> (i * width)) & mask for i in range(8))
                pos += width
        else:
            out.extend([int.from_bytes(data[pos:pos + size], "little")] * (header >> 1))
            pos += size
    if len(out) < count:
        raise EOFError("RLE run ended early")
    return out[:count]


def _plain(data, pos, physical, count, length):
    if physical == "BOOLEAN":
        return [(data[pos + i // 8] >> (i % 8)) & 1 == 1 for i in range(count)]
    if physical in ("INT32", "INT64", "FLOAT", "DOUBLE"):
        return list(struct.unpack_from(f"<{count}" + {"INT32": "i", "INT64": "q", "FLOAT": "f", "DOUBLE": "d"}[physical],
                                       data, pos))
    if physical == "INT96":  # nanoseconds of the day, then the Julian day
        return [(day - _UNIX_JULIAN_DAY) * _NANOS_PER_DAY + nanos
                for nanos, day in struct.iter_unpack("<qi", data[pos:pos + 12 * count])]
    if physical == "FIXED_LEN_BYTE_ARRAY":
        run = struct.unpack_from(f"{length * count}s", data, pos)[0]
        return [run[i:i + length] for i in range(0, len(run), length)]
    values = []  # BYTE_ARRAY: 4-byte length, then the bytes
    for _ in range(count):
        n = struct.unpack_from("<I", data, pos)[0]
        if pos + 4 + n > len(data):
            raise EOFError("byte array runs past its page")
        values.append(bytes(data[pos + 4:pos + 4 + n]))
        pos += 4 + n
    return values


def _decompress(codec, data, size):
    if codec == "UNCOMPRESSED":
        return data
    if codec not in ("GZIP", "SNAPPY", "ZSTD"):
        raise ValueError(f"Parquet codec {codec} is not supported by this reader")
    try:
        if codec == "GZIP":
            return gzip.decompress(data)
        if codec == "SNAPPY":
            import snappy
            return snappy.uncompress(bytes(data))
        import zstandard
        return zstandard.ZstdDecompressor().decompress(data, max_output_size=size)
    except ImportError:
        raise ValueError(f"Parquet codec {codec} needs a Python module that is not installed") from None
    except Exception as e:
        raise ValueError(f"a {codec} page does not decompress ({type(e).__name__}: {e})") from None
