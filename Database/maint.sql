-- apply_maint_batch: the work of every ApplyMaintBatch_<profile>_<action> procedure, in app and dw.
-- 'change' upserts the session's rows of maint_staging_<target> into <target> by its primary key (the
-- last row of a key wins), 'delete' deletes the target rows with those keys. A notice gives the row count.
CREATE OR REPLACE PROCEDURE apply_maint_batch(target text, session text, action text)
LANGUAGE plpgsql AS $$
DECLARE
	staging text := 'maint_staging_' || target;
	cols text;
	keys text;
	sets text;
	idcol text;
	n int;
BEGIN
	SELECT string_agg(quote_ident(column_name), ', ' ORDER BY ordinal_position),
		string_agg(quote_ident(column_name) || ' = EXCLUDED.' || quote_ident(column_name), ', ')
			FILTER (WHERE column_name NOT IN (SELECT a.attname FROM pg_index i JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY(i.indkey) WHERE i.indrelid = target::regclass AND i.indisprimary))
		INTO cols, sets
		FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = target;
	SELECT string_agg(quote_ident(a.attname), ', ') INTO keys
		FROM pg_index i JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY(i.indkey)
		WHERE i.indrelid = target::regclass AND i.indisprimary;
	IF action = 'change' THEN
		EXECUTE format('INSERT INTO %I (%s) SELECT DISTINCT ON (%s) %s FROM %I WHERE session_key = $1 ORDER BY %s, seq DESC ON CONFLICT (%s) DO %s',
			target, cols, keys, cols, staging, keys, keys, COALESCE('UPDATE SET ' || sets, 'NOTHING')) USING session;
		GET DIAGNOSTICS n = ROW_COUNT;
		-- explicit identity values: move the sequence past them, as SQL Server's IDENTITY_INSERT does
		FOR idcol IN SELECT attname FROM pg_attribute WHERE attrelid = target::regclass AND attidentity <> '' LOOP
			EXECUTE format('SELECT setval(pg_get_serial_sequence(%L, %L), max(%I)) FROM %I HAVING max(%I) > 0', target, idcol, idcol, target, idcol);
		END LOOP;
	ELSE
		EXECUTE format('DELETE FROM %I t USING %I s WHERE s.session_key = $1 AND (%s) = (%s)', target, staging,
			regexp_replace(keys, '([^, ]+)', 't.\1', 'g'), regexp_replace(keys, '([^, ]+)', 's.\1', 'g')) USING session;
		GET DIAGNOSTICS n = ROW_COUNT;
	END IF;
	RAISE NOTICE '%: % rows (%)', target, n, action;
END $$;
