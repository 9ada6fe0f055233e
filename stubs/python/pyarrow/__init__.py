# Stand-in for pyarrow, used by the import bridge (tools/import_binary_bridge.py) where the real package is not
# installed. It has only the members the bridge calls; pyarrow.parquet reads the file itself.
"""Arrow types, arrays and record batches as plain Python lists."""

__version__ = "25.0.1"


class DataType:
    def __init__(self, name):
        self._name = name

    def __str__(self):
        return self._name

    def __eq__(self, other):
        return isinstance(other, DataType) and str(self) == str(other)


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


class Array:
    """Values of one column; timestamps are kept as integer counts of their unit."""

    def __init__(self, type, values):
        self.type, self._values = type, values

    def to_pylist(self):
        return list(self._values)

    def cast(self, target):
        from . import types
        if target == int64() and types.is_timestamp(self.type):
            return Array(target, list(self._values))
        raise NotImplementedError(f"Unsupported cast from {self.type} to {target}")


class RecordBatch:
    def __init__(self, columns):
        self._columns = columns

    def column(self, i):
        return self._columns[i]


from . import types  # noqa: E402  (pa.types, as in pyarrow)
