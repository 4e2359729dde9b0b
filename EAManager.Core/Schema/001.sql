-- Das erste Schema: alle Tabellen, die der EA-Manager liest und schreibt, und der Kontenplan.
-- Jede Zeile hängt über die Spalte mandant an ihrem Mandanten; die Nummern der Zeiträume,
-- Buchungskreise, Buchungen und Kontenbewegungen gelten je Mandant, damit ein eingelesenes
-- Paket seine Nummern behält.

CREATE TABLE T_Mandant (
    id          TEXT    NOT NULL PRIMARY KEY,
    aktiv       INTEGER NOT NULL DEFAULT 0,
    Bezeichnung TEXT
);

CREATE TABLE T_Stammdaten (
    mandant           TEXT NOT NULL PRIMARY KEY REFERENCES T_Mandant (id),
    GanzerName        TEXT,
    Adresse           TEXT,
    PlzOrt            TEXT,
    Telefon           TEXT,
    Referat           TEXT,
    Steuernummer      TEXT,
    AktuellerZeitraum INTEGER,
    Bemerkung         TEXT,
    SteuerDE          INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE T_Einstellungen (
    mandant        TEXT NOT NULL PRIMARY KEY REFERENCES T_Mandant (id),
    ZeitraumNummer INTEGER
);

CREATE TABLE T_Zeitraum (
    mandant       TEXT    NOT NULL REFERENCES T_Mandant (id),
    id            INTEGER NOT NULL,
    Jahr          INTEGER,
    Abgeschlossen INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (mandant, id)
);

CREATE TABLE T_BKreis (
    mandant TEXT    NOT NULL REFERENCES T_Mandant (id),
    id      INTEGER NOT NULL,
    BKName  TEXT,
    BKKurz  TEXT,
    PRIMARY KEY (mandant, id)
);

-- Datum als Text yyyy-MM-dd, Steuersatz in tausendstel Prozent, Betrag in tausendstel Euro;
-- die Kennzeichen 1 = gesetzt, 2 = nicht gesetzt.
CREATE TABLE T_Buchungen (
    mandant         TEXT    NOT NULL REFERENCES T_Mandant (id),
    ID              INTEGER NOT NULL,
    Wirtschaftsjahr INTEGER,
    Buchungsdatum   TEXT,
    Belegnummer     INTEGER,
    Steuersatz      INTEGER,
    Betrag          INTEGER,
    [Text]          TEXT,
    BK              INTEGER,
    IstEU           INTEGER,
    IstDrittland    INTEGER,
    IstEinnahme     INTEGER,
    IstKFZ          INTEGER,
    IstGebaeude     INTEGER,
    PRIMARY KEY (mandant, ID)
);

CREATE INDEX I_Buchungen_Jahr ON T_Buchungen (mandant, Wirtschaftsjahr);

CREATE TABLE t_kontenbewegungen (
    mandant      TEXT    NOT NULL REFERENCES T_Mandant (id),
    id           INTEGER NOT NULL,
    Buchungen_id INTEGER,
    Konten_Nr    INTEGER,
    St_Betrag    INTEGER,
    PRIMARY KEY (mandant, id)
);

CREATE INDEX I_Kontenbewegungen_Buchung ON t_kontenbewegungen (mandant, Buchungen_id);

-- Schluessel ohne Mandant (mandant = '') gelten für die ganze Datei.
CREATE TABLE T_Grundlagen (
    mandant    TEXT NOT NULL DEFAULT '',
    Schluessel TEXT NOT NULL,
    Wert       TEXT,
    Geaendert  TEXT,
    UNIQUE (mandant, Schluessel)
);

-- Der Kontenplan gilt für alle Mandanten. Kontoart 4 = USt (unter 2000), 3 = VSt (2000 bis 2999);
-- 1021/2021 das Paar für den innergemeinschaftlichen Erwerb, 3000 die Einfuhrumsatzsteuer.
CREATE TABLE T_Kontenplan (
    Kontonummer INTEGER NOT NULL PRIMARY KEY,
    Kontoart    INTEGER NOT NULL,
    Steuersatz  INTEGER NOT NULL
);

INSERT INTO T_Kontenplan (Kontonummer, Kontoart, Steuersatz) VALUES
    (1000, 4, 0), (1005, 4, 4900), (1007, 4, 7000), (1010, 4, 10000), (1012, 4, 12000),
    (1013, 4, 13000), (1019, 4, 19000), (1020, 4, 20000), (1021, 4, 20000),
    (2000, 3, 0), (2005, 3, 4900), (2007, 3, 7000), (2010, 3, 10000), (2012, 3, 12000),
    (2013, 3, 13000), (2019, 3, 19000), (2020, 3, 20000), (2021, 3, 20000),
    (3000, 3, 0);

CREATE TABLE Release (
    Release INTEGER NOT NULL PRIMARY KEY
);

INSERT INTO Release (Release) VALUES (202610);
