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
  ('FI_WSTIMEOUT', 100000, NULL),  -- milliseconds, for each registry call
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

-- Approval: an import (of a document, by a user) and its items, each with the subscriber as imported.
-- An item waits until SaveApprovedItem has stored its outcome and what the registry gave (cbl_*).
CREATE SCHEMA rm_user_pkg;

CREATE TABLE rm_user (
  iduser integer PRIMARY KEY,
  email  varchar(200)
);

CREATE TABLE factimport (
  idfactimport    integer PRIMARY KEY,
  iddocument      integer NOT NULL,
  idusercreatedby integer NOT NULL REFERENCES rm_user
);

CREATE TABLE factimportitem (
  idfactimportitem   integer PRIMARY KEY,
  idfactimport       integer NOT NULL REFERENCES factimport,
  iddocumentitem     integer NOT NULL,
  priority           integer NOT NULL DEFAULT 0,
  subscriberident    varchar(50),
  subscribername     varchar(200),
  cbl_subscriberident   varchar(50),
  cbl_subscribername    varchar(200),
  cbl_subscriberaddress varchar(400),
  approvedsuccess    char(1),
  approved           char(1),
  cblrequestxml      text,
  cblresponsexml     text,
  message            varchar(4000),
  messagedate        timestamp,
  dateapproved       timestamp
);

CREATE FUNCTION rm_factimport_pkg.GetNextItemForApproval()
  RETURNS TABLE (idfactimport integer, idfactimportitem integer, iddocument integer,
                 iddocumentitem integer, priority integer, subscriberident varchar)
  LANGUAGE sql AS $$
    SELECT f.idfactimport, i.idfactimportitem, f.iddocument, i.iddocumentitem, i.priority, i.subscriberident
      FROM factimportitem i JOIN factimport f ON f.idfactimport = i.idfactimport
     WHERE i.approvedsuccess IS NULL
     ORDER BY i.priority, i.idfactimportitem
  $$;

CREATE FUNCTION rm_factimport_pkg.SaveApprovedItem(aIdFactImportItem integer, aApprovedSuccess varchar,
    aSubscriberIdent varchar, aSubscriberName varchar, aSubscriberAddress varchar, aApproved varchar,
    aCblRequestXml text, aCblResponseXml text, aMessage varchar, aMessageDate timestamp, aNow timestamp)
  RETURNS integer
  LANGUAGE sql AS $$
    UPDATE factimportitem
       SET approvedsuccess = aApprovedSuccess, cbl_subscriberident = aSubscriberIdent,
           cbl_subscribername = aSubscriberName, cbl_subscriberaddress = aSubscriberAddress,
           approved = aApproved, cblrequestxml = aCblRequestXml, cblresponsexml = aCblResponseXml,
           message = aMessage, messagedate = aMessageDate, dateapproved = aNow
     WHERE idfactimportitem = aIdFactImportItem;
    SELECT f.idusercreatedby
      FROM factimport f JOIN factimportitem i ON i.idfactimport = f.idfactimport
     WHERE i.idfactimportitem = aIdFactImportItem;
  $$;

CREATE FUNCTION rm_factimport_pkg.GetFailedItems(aIdFactImport integer, aNow timestamp)
  RETURNS TABLE (subscriberident varchar, subscribername varchar)
  LANGUAGE sql AS $$
    SELECT subscriberident, subscribername FROM factimportitem
     WHERE idfactimport = aIdFactImport AND approved = 'N'
     ORDER BY idfactimportitem
  $$;

CREATE FUNCTION rm_factimport_pkg.ExistAnyWaitingFactImportItems(aIdDocument integer, aNow timestamp)
  RETURNS varchar
  LANGUAGE sql AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM factimportitem i JOIN factimport f ON f.idfactimport = i.idfactimport
                              WHERE f.iddocument = aIdDocument AND i.approvedsuccess IS NULL)
                THEN 'Y' ELSE 'N' END
  $$;

CREATE FUNCTION rm_user_pkg.GetUser(aIdUser integer) RETURNS SETOF rm_user
  LANGUAGE sql AS $$ SELECT * FROM rm_user WHERE iduser = aIdUser $$;

-- Subject validation: a subject waits until SaveSubjectInfo or SaveSubjectWithError has stored the
-- registry's answer (retcode).
CREATE TABLE subjectvalidate (
  idsubjectvalidate  bigint PRIMARY KEY,
  country            varchar(3) NOT NULL,
  identnumber        varchar(50) NOT NULL,
  idauditsubject     bigint NOT NULL,
  idsnapshot         bigint NOT NULL,
  idaudit            bigint NOT NULL,
  idauditold         bigint,
  loopcnt            integer NOT NULL DEFAULT 0,
  requestid          bigint,
  responsedate       timestamp,
  requestxml         text,
  retcode            varchar(30),
  responsexml        text,
  resultcode_ibl     varchar(30),
  resultcode_crpdph  varchar(30),
  resultcode_cribis  varchar(30),
  resultcode_isir    varchar(30),
  errlog             text,
  validatedby        varchar(100)
);

CREATE FUNCTION rm_factimport_pkg.GetNextItemForSubject()
  RETURNS TABLE (country varchar, identnumber varchar, idsubjectvalidate bigint, idauditsubject bigint,
                 idsnapshot bigint, idaudit bigint, idauditold bigint, loopcnt integer)
  LANGUAGE sql AS $$
    SELECT country, identnumber, idsubjectvalidate, idauditsubject, idsnapshot, idaudit, idauditold, loopcnt
      FROM subjectvalidate WHERE retcode IS NULL ORDER BY idsubjectvalidate
  $$;

CREATE FUNCTION rm_factimport_pkg.SaveSubjectInfo(aIdSubjectValidate bigint, aIdAuditSubject bigint,
    aIdSnapshot bigint, aIdAudit bigint, aRequestID bigint, aResponseDate timestamp, aRequestXml text,
    aRetCode varchar, aResponseXml text, aResultCode_IBL varchar, aResultCode_CRPDPH varchar,
    aResultCode_CRIBIS varchar, aResultCode_ISIR varchar, aErrLog text, aUser varchar)
  RETURNS integer
  LANGUAGE sql AS $$
    UPDATE subjectvalidate
       SET idauditsubject = aIdAuditSubject, idsnapshot = aIdSnapshot, idaudit = aIdAudit,
           requestid = aRequestID, responsedate = aResponseDate, requestxml = aRequestXml,
           retcode = aRetCode, responsexml = aResponseXml, resultcode_ibl = aResultCode_IBL,
           resultcode_crpdph = aResultCode_CRPDPH, resultcode_cribis = aResultCode_CRIBIS,
           resultcode_isir = aResultCode_ISIR, errlog = aErrLog, validatedby = aUser
     WHERE idsubjectvalidate = aIdSubjectValidate;
    SELECT 1;
  $$;

CREATE FUNCTION rm_factimport_pkg.SaveSubjectWithError(aIdSubjectValidate bigint, aIdAuditSubject bigint,
    aIdSnapshot bigint, aIdAudit bigint, aIdAuditOld bigint, aRequestID bigint, aResponseDate timestamp,
    aRequestXml text, aRetCode varchar, aResponseXml text, aErrLog text, aUser varchar)
  RETURNS integer
  LANGUAGE sql AS $$
    UPDATE subjectvalidate
       SET idauditsubject = aIdAuditSubject, idsnapshot = aIdSnapshot, idaudit = aIdAudit,
           idauditold = aIdAuditOld, requestid = aRequestID, responsedate = aResponseDate,
           requestxml = aRequestXml, retcode = aRetCode, responsexml = aResponseXml,
           errlog = aErrLog, validatedby = aUser
     WHERE idsubjectvalidate = aIdSubjectValidate;
    SELECT 1;
  $$;
