# Stand-in for the databento_dbn package, used by tools/import_binary_bridge.py where the real package is not installed.
# Decodes the DBN metadata header and the MBO, trade, MBP-1/TBBO, BBO and OHLCV records; other records are skipped.
import struct

__version__ = "0.69.0"
UNDEF_PRICE = 2**63 - 1

_SCHEMAS = {0: "mbo", 1: "mbp-1", 2: "mbp-10", 3: "tbbo", 4: "trades", 5: "ohlcv-1s", 6: "ohlcv-1m", 7: "ohlcv-1h",
            8: "ohlcv-1d", 9: "definition", 10: "statistics", 11: "status", 12: "imbalance", 13: "ohlcv-eod",
            14: "cmbp-1", 15: "cbbo-1s", 16: "cbbo-1m", 17: "tcbbo", 18: "bbo-1s", 19: "bbo-1m", 0xFFFF: None}
_UNDEF_TIMESTAMP = 2**64 - 1
_HEADER = struct.Struct("<BBHIQ")   # length in 4-byte words, rtype, publisher_id, instrument_id, ts_event


def _cstr(raw):
    return raw.split(b"\0", 1)[0].decode("utf-8")


class Metadata:
    """The DBN metadata header; `body` is everything after "DBN", the version byte and the u32 length."""

    def __init__(self, version, body):
        if len(body) < 104:
            raise ValueError("DBN metadata header is truncated")
        self.dataset = _cstr(body[:16])
        schema, self.start, end = struct.unpack_from("<HQQ", body, 16)
        if schema not in _SCHEMAS:
            raise ValueError(f"DBN metadata names an unknown schema id {schema}")
        self.schema = _SCHEMAS[schema]
        self.end = None if end == _UNDEF_TIMESTAMP else end
        cstr_len = 22 if version == 1 else struct.unpack_from("<H", body, 45)[0]
        pos = 100
        (definition_len,) = struct.unpack_from("<I", body, pos)
        pos += 4 + definition_len

        def take(size):
            nonlocal pos
            if pos + size > len(body):
                raise ValueError("DBN metadata header is truncated")
            pos += size
            return body[pos - size:pos]

        def count():
            return struct.unpack("<I", take(4))[0]

        for _ in range(3):   # symbols, partial, not_found
            for _ in range(count()):
                take(cstr_len)
        self.mappings = {}
        for _ in range(count()):
            raw_symbol = _cstr(take(cstr_len))
            intervals = self.mappings.setdefault(raw_symbol, [])
            for _ in range(count()):
                take(8)   # start_date, end_date
                intervals.append({"symbol": _cstr(take(cstr_len))})


class _Record:
    def __init__(self, raw):
        _, _, _, self.instrument_id, self.ts_event = _HEADER.unpack_from(raw)


class BidAskPair:
    def __init__(self, raw, offset):
        self.bid_px, self.ask_px, self.bid_sz, self.ask_sz = struct.unpack_from("<qqII", raw, offset)


class MBOMsg(_Record):
    size_bytes = 56

    def __init__(self, raw):
        super().__init__(raw)
        self.order_id, self.price, self.size, self.flags, self.ts_recv = struct.unpack_from("<QqIB3xQ", raw, 16)
        self.action, self.side = chr(raw[38]), chr(raw[39])


class TradeMsg(_Record):
    size_bytes = 48

    def __init__(self, raw):
        super().__init__(raw)
        self.price, self.size, self.ts_recv = struct.unpack_from("<qI4xQ", raw, 16)


class MBP1Msg(TradeMsg):
    size_bytes = 80

    def __init__(self, raw):
        super().__init__(raw)
        self.levels = [BidAskPair(raw, 48)]


class BBOMsg(_Record):
    size_bytes = 80

    def __init__(self, raw):
        super().__init__(raw)
        (self.ts_recv,) = struct.unpack_from("<Q", raw, 32)
        self.levels = [BidAskPair(raw, 48)]


class OHLCVMsg(_Record):
    size_bytes = 56

    def __init__(self, raw):
        super().__init__(raw)
        self.open, self.high, self.low, self.close, self.volume = struct.unpack_from("<qqqqQ", raw, 16)


# rtype -> record class: trades 0x00, MBP-1 and TBBO 0x01, OHLCV 0x11 and 0x20-0x24, MBO 0xA0, BBO-1s 0xC3, BBO-1m 0xC4.
_RTYPES = {0x00: TradeMsg, 0x01: MBP1Msg, 0x11: OHLCVMsg, 0x20: OHLCVMsg, 0x21: OHLCVMsg, 0x22: OHLCVMsg,
           0x23: OHLCVMsg, 0x24: OHLCVMsg, 0xA0: MBOMsg, 0xC3: BBOMsg, 0xC4: BBOMsg}


def _decode(raw):
    """One whole record (its length byte already checked) as its message, or None for an rtype not decoded here."""
    kind = _RTYPES.get(raw[1])
    if kind is None:
        return None
    if len(raw) < kind.size_bytes:
        raise ValueError(f"DBN record of rtype {raw[1]:#04x} is {len(raw)} bytes, shorter than {kind.size_bytes}")
    return kind(raw)
