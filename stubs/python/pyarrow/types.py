# Stand-in for pyarrow.types, used by the import bridge where the real pyarrow is not installed.
"""Type predicates over the stand-in's DataType values."""

from . import TimestampType


def is_timestamp(t):
    return isinstance(t, TimestampType)
