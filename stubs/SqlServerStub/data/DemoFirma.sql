-- Demo database "DemoFirma" for the SQL Server stand-in: run once by SQLite when DemoFirma.db is missing.
-- Dates are relative to today, so the demo works on any day (stored as 'yyyy-MM-dd HH:mm:ss' text).
CREATE TABLE PLATNIK (
    KH_ID     INT PRIMARY KEY,
    KH_Nazwa  VARCHAR(255),
    KH_Symbol VARCHAR(20)
);

CREATE TABLE DOKUMENT (
    DOK_ID                INT PRIMARY KEY,
    DOK_NUMER             VARCHAR(30),
    DOK_DATAWYST          DATETIME,
    id_dostawcy           INT,
    ID_PLATNIKA           INT,
    DOK_Status            INT,
    DOK_RODZAJ            INT,
    DOK_MIP               INT,
    DOK_KodOdbiorcy       VARCHAR(255),
    DOK_Uwagi             VARCHAR(2000),
    DOK_EOrNumerKsef      VARCHAR(50),
    DOK_NumerWersjiKSeF   VARCHAR(50),
    DOK_DataNadaniaWersji DATETIME,
    DOK_GenerujWersjeKSeF BIT
);

INSERT INTO PLATNIK VALUES (1, 'Hurtownia Przykładowa Sp. z o.o.', '5260000001');
INSERT INTO PLATNIK VALUES (2, 'Sklep Demo Jan Kowalski', '7770000002');

-- Found by the search, with a KSeF number (date = first 8 digits) and a <Data> element.
INSERT INTO DOKUMENT (DOK_ID, DOK_NUMER, DOK_DATAWYST, id_dostawcy, ID_PLATNIKA, DOK_Status, DOK_RODZAJ, DOK_MIP,
                      DOK_KodOdbiorcy, DOK_Uwagi, DOK_EOrNumerKsef, DOK_GenerujWersjeKSeF)
SELECT 101, 'FS 101/DEMO', datetime('now', 'localtime', '-12 days', 'start of day', '+9 hours'), 0, 1, 1, 1, 0,
       'SessionReference#20-A1', 'Nadano numer KSeF ' || strftime('%Y%m%d', 'now', 'localtime', '-12 days') ||
       '-EE-1A2B3C-4D5E6F-7A <Data>' || strftime('%Y%m%d', 'now', 'localtime', '-12 days') || '0915</Data>',
       'EOR-101', 1
UNION ALL
SELECT 102, 'FS 102/DEMO', datetime('now', 'localtime', '-8 days', 'start of day', '+11 hours'), 0, 2, 1, 1, 0,
       'SessionReference#20-A2', 'Nadano numer KSeF ' || strftime('%Y%m%d', 'now', 'localtime', '-8 days') ||
       '-EE-2B3C4D-5E6F70-81 <Data>' || strftime('%Y%m%d', 'now', 'localtime', '-8 days') || '1130</Data>',
       'EOR-102', 1
UNION ALL
SELECT 103, 'FS 103/DEMO', datetime('now', 'localtime', '-3 days', 'start of day', '+14 hours'), 0, 1, 1, 1, 0,
       'SessionReference#20-A3', 'Nadano numer KSeF ' || strftime('%Y%m%d', 'now', 'localtime', '-3 days') ||
       '-EE-3C4D5E-6F7081-92 <Data>' || strftime('%Y%m%d', 'now', 'localtime', '-3 days') || '1405</Data>',
       'EOR-103', 1
-- Found, but without a number: shown in red and skipped by the correction.
UNION ALL
SELECT 104, 'FS 104/DEMO', datetime('now', 'localtime', '-2 days', 'start of day', '+10 hours'), 0, NULL, 1, 1, 0,
       'SessionReference#20-A4', 'Wysłano do KSeF, numer nie został jeszcze nadany.', NULL, 1
-- Left out by the query's filters: another DOK_RODZAJ, DOK_MIP = 4, older than the range.
UNION ALL
SELECT 105, 'FZ 105/DEMO', datetime('now', 'localtime', '-5 days'), 0, 2, 1, 2, 0,
       'SessionReference#20-A5', 'Numer KSeF ' || strftime('%Y%m%d', 'now', 'localtime', '-5 days') || '-EE-4D5E6F-708192-A3',
       NULL, 1
UNION ALL
SELECT 106, 'FS 106/DEMO', datetime('now', 'localtime', '-4 days'), 0, 2, 1, 1, 4,
       'SessionReference#20-A6', 'Numer KSeF ' || strftime('%Y%m%d', 'now', 'localtime', '-4 days') || '-EE-5E6F70-8192A3-B4',
       NULL, 1
UNION ALL
SELECT 107, 'FS 107/DEMO', datetime('now', 'localtime', '-400 days'), 0, 1, 1, 1, 0,
       'SessionReference#20-A7', 'Numer KSeF ' || strftime('%Y%m%d', 'now', 'localtime', '-400 days') || '-EE-6F7081-92A3B4-C5',
       NULL, 1;
