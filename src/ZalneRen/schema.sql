-- The service's tables in PostgreSQL, which stands in for SQL Server; load with psql -f.
CREATE TABLE IF NOT EXISTS EXCEL_FILE_LOG (
    UID serial PRIMARY KEY,
    USERID int,
    ExceL_Query text,
    File_Status int NOT NULL DEFAULT 0,
    FileName text,
    Message text,
    Log_Date timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS Email_Accounts (
    Process_Id int PRIMARY KEY,
    Email_Id text,
    USER_NAME text,
    Password text,
    SMTP_Server text,
    SMTP_Port int,
    SMTP_isSSL boolean
);

-- SQL Server's ISNULL, as the close alert's SELECT uses it on SMTP_isSSL.
CREATE OR REPLACE FUNCTION isnull(boolean, integer) RETURNS boolean AS 'SELECT COALESCE($1, $2 <> 0)' LANGUAGE sql;
