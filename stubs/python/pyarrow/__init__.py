# Stand-in for pyarrow, used by the import bridge (tools/import_binary_bridge.py) where the real package is not
# installed. It has only the members the bridge calls; pyarrow.parquet reads the file itself.
"""Arrow types, arrays and record batches as plain Python lists."""

import datetime

__version__ = "25.0.1"


class DataType:
    def __init__(self, name):
        self._name = name

    def __str__(self):
        return self._name

    __repr__ = __str__

    def __eq__(self, other):
        return isinstance(other, DataType) and str(self) == str(other)

    def __hash__(self):
        return hash(str(self))


class TimestampType(DataType):
    def __init__(self, unit, tz=None):
        super().__init__("timestamp")
        self.unit, self.tz = unit, tz

    def __str__(self):
        return f"timestamp[{self.unit}" + (f", tz={self.tz}]" if self.tz else "]")


def int64():
    return DataType("int64")


class Field:
    def __init__(self, name, type):
        self.name, self.type = name, type


class Schema:
    def __init__(self, fields):
        self._fields = list(fields)

    def __iter__(self):
        return iter(self._fields)

    def __len__(self):
        return len(self._fields)

    def __getitem__(self, i):
        return self._fields[i]


_PER_SECOND = {"s": 1, "ms": 1000, "us": 1000000, "ns": 1000000000}
_EPOCH = datetime.datetime(1970, 1, 1)


class Array:
    """Values of one column; timestamps are kept as integer counts of their unit."""

    def __init__(self, type, values):
        self.type, self._values = type, values

    def to_pylist(self):
        if not isinstance(self.type, TimestampType):
            return list(self._values)
        per_second = _PER_SECOND[self.type.unit]
        epoch = _EPOCH.replace(tzinfo=datetime.timezone.utc) if self.type.tz else _EPOCH
        result = []
        for value in self._values:
            if value is None:
                result.append(None)
                continue
            if per_second > 1000000 and value % (per_second // 1000000):
                raise ValueError(f"{self.type} value {value} is not convertible to a datetime without losing precision")
            result.append(epoch + datetime.timedelta(microseconds=value * 1000000 // per_second))
        return result

    def cast(self, target):
        from . import types
        if target == int64() and (types.is_timestamp(self.type) or types.is_integer(self.type)):
            return Array(target, list(self._values))
        raise NotImplementedError(f"Unsupported cast from {self.type} to {target}")


class RecordBatch:
    def __init__(self, columns, num_rows):
        self._columns, self.num_rows = columns, num_rows

    def column(self, i):
        return self._columns[i]


from . import types  # noqa: E402  (pa.types, as in pyarrow)
