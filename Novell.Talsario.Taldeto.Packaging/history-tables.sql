CREATE TABLE taldeto_package_history (id INTEGER PRIMARY KEY AUTOINCREMENT, date INTEGER, operation VARCHAR, name VARCHAR, old_epoch INTEGER, old_version VARCHAR, old_release VARCHAR, old_arch VARCHAR, new_epoch INTEGER, new_version VARCHAR, new_release VARCHAR, new_arch VARCHAR)

CREATE TABLE taldeto_history_files (id INTEGER PRIMARY KEY AUTOINCREMENT, hid INTEGER, name VARCHAR, backup_name VARCHAR, target VARCHAR, mode INTEGER)

