"""Stand-in for the checking engine's package (see server.py)."""
