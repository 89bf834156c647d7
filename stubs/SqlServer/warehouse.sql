-- The warehouse of the SQL Server stand-in, in PostgreSQL: the service tables and procedures that
-- UniversalETL calls (the same as sql/UniversalETL.sql for SQL Server). Names the program writes
-- unquoted fold to lower case, so the procedures make their tables under lower-case names.

create table service_tables (
   StagingTableName varchar(128) not null,
   DWTableName varchar(128) not null,
   isPartitioned boolean not null default false,
   StagingWhereColumn varchar(128),
   StagingWhereFormat varchar(20),
   StagingAlgorithm int,
   StagingAlg2_PeriodsTable varchar(128),
   DWPartitionColumn varchar(128),
   DWEventBeforeReplaceTable varchar(128)
);

-- event scripts by name
create table service_Settings (Name varchar(128) primary key, Value text);

-- what each run loaded: a table, and its month when it is partitioned
create table service_Stat (RunID varchar(36) not null, TableName varchar(128) not null, Partition varchar(6));

create table service_DimTables (DimName varchar(128) not null, DependentTable varchar(128) not null);

create table service_MG (
   MGName varchar(128) primary key,
   SourceView varchar(128),
   SourceFunction varchar(128),
   PartitionColumn varchar(128),
   WhereConditionAlg int,
   ProcessAllFuture boolean
);

create table service_MGTables (MGName varchar(128) not null, DependentTable varchar(128) not null);

-- the table behind the date dimension: one row a month
create table DimMonth (YYYYMM int primary key, Year int not null, Month int not null);

create procedure sprCreateTable(p_table varchar, p_new varchar) language plpgsql as $$
begin
   execute format('drop table if exists %I', lower(p_new));
   execute format('create table %I (like %I)', lower(p_new), lower(p_table));
end $$;

create procedure sprReplaceTable(p_new varchar, p_table varchar, p_event varchar) language plpgsql as $$
declare v_script text;
begin
   select Value into v_script from service_Settings where Name = p_event;
   if coalesce(trim(v_script), '') <> '' then execute v_script; end if;
   execute format('drop table %I', lower(p_table));
   execute format('alter table %I rename to %I', lower(p_new), lower(p_table));
end $$;

-- the month's rows of the partition table replace that month's rows of the table
create procedure sprMountTable(p_part varchar, p_table varchar, p_yyyymm int, p_column varchar, p_event varchar) language plpgsql as $$
declare v_script text;
begin
   select Value into v_script from service_Settings where Name = p_event;
   if coalesce(trim(v_script), '') <> '' then execute v_script; end if;
   execute format('delete from %I where %I = $1', lower(p_table), lower(p_column)) using p_yyyymm;
   execute format('insert into %I select * from %I where %I = $1', lower(p_table), lower(p_part), lower(p_column)) using p_yyyymm;
   execute format('drop table %I', lower(p_part));
end $$;

create procedure sprStatTruncate() language sql as $$
   truncate service_Stat;
$$;

create procedure sprUpdateDateDimentionByStat() language sql as $$
   insert into DimMonth (YYYYMM, Year, Month)
   select distinct cast(Partition as int), cast(Partition as int) / 100, cast(Partition as int) % 100
   from service_Stat s
   where Partition is not null and not exists (select 1 from DimMonth d where d.YYYYMM = cast(s.Partition as int));
$$;
