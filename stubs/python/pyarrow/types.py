# Stand-in for pyarrow.types, used by the import bridge where the real pyarrow is not installed.
"""Type predicates over the stand-in's DataType values."""

from . import TimestampType

_INTEGERS = {"int8", "int16", "int32", "int64", "uint8", "uint16", "uint32", "uint64"}


def is_timestamp(t):
    return isinstance(t, TimestampType)


def is_boolean(t):
    return str(t) == "bool"


def is_integer(t):
    return str(t) in _INTEGERS


def is_floating(t):
    return str(t) in ("halffloat", "float", "double")


def is_string(t):
    return str(t) == "string"


def is_large_string(t):
    return str(t) == "large_string"


def is_binary(t):
    return str(t) == "binary"
