-- PostgreSQL schema standing for the Oracle one: a package RM_X_pkg is the schema rm_x_pkg, and a
-- function that hands back a RefCursor returns its rows.

CREATE SCHEMA rm_factimport_pkg;

-- Settings of the service, read by CODE: numbers in IVALUE, text in SVALUE.
CREATE TABLE fi_parameter (
  code   varchar(30) PRIMARY KEY,
  ivalue integer,
  svalue varchar(400)
);

INSERT INTO fi_parameter (code, ivalue, svalue) VALUES
  ('FI_DELAY', 5, NULL),
  ('FI_WSTIMEOUT', 100000, NULL),
  ('FI_WSADDRESS', NULL, 'http://127.0.0.1:8090/CBLService'),
  ('FI_APPID', NULL, '6f1c2d3e-0000-4000-8000-000000000001'),
  ('FI_REASONID', NULL, '1'),
  ('FI_CONTRACTID', NULL, 'CONTRACT-1'),
  ('FI_REQTYPEID', NULL, '6f1c2d3e-0000-4000-8000-0000000000a1'),
  ('FI_SUBJREQTYPEID', NULL, '6f1c2d3e-0000-4000-8000-0000000000b1'),
  ('FI_CBLUSERNAME', NULL, 'cbl'),
  ('FI_CBLPASSWORD', NULL, 'cbl'),
  ('FI_EMAILFROM', NULL, 'cblwinservice@localhost'),
  ('FI_LOGFILEPATH', NULL, '/tmp/CBLWinService.log'),
  ('FI_SMTPSERVER', NULL, '127.0.0.1'),
  ('FI_LOGGING', NULL, 'Y'),
  ('FI_SUBJLOGGING', NULL, 'Y'),
  ('FI_MAXSUBJ', 3, NULL);

CREATE FUNCTION rm_factimport_pkg.GetFIParameters() RETURNS SETOF fi_parameter
  LANGUAGE sql AS $$ SELECT * FROM fi_parameter $$;
