-- Sample database of the SQL Server stand-in (SQLite text), run each time the stand-in starts.
CREATE TABLE IF NOT EXISTS items (id INTEGER PRIMARY KEY, name TEXT NOT NULL, qty INTEGER NOT NULL);
