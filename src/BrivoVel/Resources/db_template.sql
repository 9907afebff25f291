CREATE TABLE unit (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    status_id INTEGER NOT NULL,
    name TEXT NOT NULL
);

CREATE TABLE provider (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    status_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    price DECIMAL NOT NULL
);

CREATE TABLE user (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    status_id INTEGER NOT NULL,
    role_id INTEGER NOT NULL,
    unit_id INTEGER NULL,
    provider_id INTEGER NULL,
    username TEXT NOT NULL,
    password TEXT NOT NULL,
    salt TEXT NOT NULL,
    first_name TEXT NOT NULL,
    last_name TEXT NOT NULL,
    phone_number TEXT NOT NULL,
    email TEXT NOT NULL
);

CREATE TABLE cr (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    status_id INTEGER NOT NULL,
    parent_id INTEGER NULL,
    employee_id INTEGER NOT NULL,
    provider_id INTEGER NULL,
    create_date DATETIME NOT NULL,
    modify_date DATETIME NOT NULL,
    number TEXT NOT NULL,
    name TEXT NOT NULL,
    description TEXT NOT NULL,
    reason TEXT NOT NULL,
    financial_sources TEXT NOT NULL,
    risk TEXT NOT NULL,
    man_days DECIMAL NULL,
    price DECIMAL NULL
);

CREATE TABLE cr_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    status_id INTEGER NOT NULL,
    cr_id INTEGER NOT NULL,
    user_id INTEGER NULL,
    date DATETIME NOT NULL
);

CREATE TABLE cr_comment (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    cr_id INTEGER NOT NULL,
    user_id INTEGER NOT NULL,
    parent_id INTEGER NULL,
    status_id INTEGER NOT NULL,
    type_id INTEGER NOT NULL,
    can_delete BOOLEAN NOT NULL,
    date DATETIME NOT NULL,
    content TEXT NOT NULL
);

CREATE TABLE cr_archiving (
    status_id INTEGER PRIMARY KEY,
    time INTEGER NOT NULL DEFAULT 0
);

INSERT INTO cr_archiving (status_id, time) VALUES (1, 0);
INSERT INTO cr_archiving (status_id, time) VALUES (4, 0);
INSERT INTO cr_archiving (status_id, time) VALUES (14, 0);
