#!/usr/bin/env python3
"""Stand-in for SelvaVel, the search program (another product) that writes MoSl.db.

Makes a small SQLite MoSl.db at the path PelriTo reads and lists the files under a folder in it.
Usage: selvavel-mosl.py [MoSl.db path] [folder to list]
"""
import os
import sqlite3
import sys

data_home = os.environ.get('XDG_DATA_HOME') or os.path.expanduser('~/.local/share')
db_path = sys.argv[1] if len(sys.argv) > 1 else os.path.join(data_home, 'SelvaVel', 'MoSl.db')
folder = sys.argv[2] if len(sys.argv) > 2 else os.getcwd()

os.makedirs(os.path.dirname(os.path.abspath(db_path)), exist_ok=True)
with sqlite3.connect(db_path) as db:
    db.execute('CREATE TABLE IF NOT EXISTS files (path TEXT PRIMARY KEY, extension TEXT, size INTEGER)')
    for base, _, names in os.walk(folder):
        for name in names[:200]:
            full = os.path.join(base, name)
            db.execute('INSERT OR REPLACE INTO files VALUES (?, ?, ?)',
                       (full, os.path.splitext(name)[1].lower(), os.path.getsize(full)))
print(db_path)
