-- Database stand-in: PostgreSQL stands in for the host platform's SQL Server. These are the SQL Server functions,
-- operators and type names that the given SQL uses and PostgreSQL can simply be given (the rest of the dialect is
-- translated by stubs/Cloud/SqlDialect.cs). Loaded by stubs/db/start before the schema.

CREATE DOMAIN datetime AS timestamp(3);

-- ISNULL(a, b): a unless it is NULL; the arguments take their common type, as with COALESCE
CREATE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';

CREATE FUNCTION getdate() RETURNS timestamp
    LANGUAGE sql STABLE AS 'SELECT statement_timestamp()::timestamp(3)';

-- CHARINDEX(needle, haystack): 1-based position, 0 when not found
CREATE FUNCTION charindex(text, text) RETURNS int
    LANGUAGE sql IMMUTABLE STRICT AS 'SELECT strpos($2, $1)';

-- DATEDIFF(HOUR, a, b) (the translation quotes the unit): hour boundaries crossed from a to b
CREATE FUNCTION datediff(text, timestamp, timestamp) RETURNS int
    LANGUAGE sql IMMUTABLE STRICT
    AS 'SELECT (extract(epoch FROM date_trunc($1, $3) - date_trunc($1, $2)) / 3600)::int';

-- the database's id functions: a new GUID as text
CREATE FUNCTION func_id() RETURNS varchar(36) LANGUAGE sql VOLATILE AS 'SELECT gen_random_uuid()::varchar(36)';
CREATE FUNCTION func_newid() RETURNS varchar(36) LANGUAGE sql VOLATILE AS 'SELECT gen_random_uuid()::varchar(36)';

-- 'a' + 'b': string concatenation; NULL + 'b' is NULL as in SQL Server
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);

-- datetime + n: n days later
CREATE FUNCTION datetime_plus_days(timestamp, int) RETURNS timestamp
    LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1 + make_interval(days => $2)';
CREATE OPERATOR + (LEFTARG = timestamp, RIGHTARG = int, FUNCTION = datetime_plus_days);

-- text > int compares as numbers, as SQL Server converts the string (MAX(@Post_feeCheck) > 0, the value sent as text)
CREATE FUNCTION text_gt_int(text, int) RETURNS boolean
    LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1::numeric > $2';
CREATE OPERATOR > (LEFTARG = text, RIGHTARG = int, FUNCTION = text_gt_int);
