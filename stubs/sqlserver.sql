-- Stand-in for SQL Server on PostgreSQL: its schema dbo and the two functions that FaturaBL's T-SQL calls.
create schema if not exists dbo;

create function dbo.GETDATE() returns timestamp
language sql as $$ select localtimestamp $$;

-- The identity value last generated in this session (FaturaBL reads it right after its own insert).
create function dbo.SCOPE_IDENTITY() returns int
language sql as $$ select lastval()::int $$;
