-- Stand-in for the CAD program's block catalogue (iCADLib.db): the plainest schema that the
-- SQL in src/Program.cs runs on. Make one with: sqlite3 iCADLib.db < stubs/iCADLib.sql
CREATE TABLE names (
    id           INTEGER PRIMARY KEY,
    type         INTEGER,
    livello      INTEGER,
    filename     TEXT,
    archive_type INTEGER,
    path         TEXT,
    archive      TEXT
);
CREATE TABLE info (
    id       INTEGER,
    level    INTEGER,
    type     INTEGER,
    data     TEXT,
    enabled  INTEGER,
    position INTEGER,
    label    TEXT,
    note     TEXT
);
