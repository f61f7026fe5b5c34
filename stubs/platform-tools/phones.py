"""Stand-in phones for the adb.exe and fastboot.exe stand-ins: no real phone is on these machines.

One file a phone in the folder $STUB_PHONES (else stubs/phones), named <serial>.<state>, the state
as adb or fastboot lists it; its key=value lines are what the phone answers in that state.
"""
import os
import pathlib


def folder():
    default = pathlib.Path(__file__).resolve().parent.parent / "phones"
    return pathlib.Path(os.environ.get("STUB_PHONES") or default)


def all_phones():
    """(serial, state, path) for each phone file; a serial may itself hold dots."""
    phones = []
    for path in sorted(folder().glob("*.*")):
        serial, _, state = path.name.rpartition(".")
        phones.append((serial, state, path))
    return phones


def find(serial):
    """(state, path) of the phone with this serial, or (None, None) when none is attached."""
    return next(((state, path) for name, state, path in all_phones() if name == serial), (None, None))


def keys(path):
    values = {}
    for line in path.read_text().splitlines():
        key, separator, value = line.partition("=")
        if separator:
            values[key.strip()] = value.strip()
    return values
