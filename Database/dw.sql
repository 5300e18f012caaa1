-- the data warehouse (dw) database, in PostgreSQL for the SQL Server stand-in

CREATE TABLE realtime_sales_summary (storeid smallint, salesdate date, departmentid smallint, salesamount numeric(11,2), transactioncount int,
	PRIMARY KEY (storeid, salesdate, departmentid));
CREATE TABLE maint_staging_realtime_sales_summary AS SELECT *, ''::text AS session_key, 0 AS seq, now()::timestamp AS loaded_time FROM realtime_sales_summary WITH NO DATA;

CREATE PROCEDURE ApplyMaintBatch_realtime_sales_summary_change(SessionKey text) LANGUAGE plpgsql AS $$ BEGIN
	CALL apply_maint_batch('realtime_sales_summary', SessionKey, 'change'); END $$;
CREATE PROCEDURE ApplyMaintBatch_realtime_sales_summary_delete(SessionKey text) LANGUAGE plpgsql AS $$ BEGIN
	CALL apply_maint_batch('realtime_sales_summary', SessionKey, 'delete'); END $$;
