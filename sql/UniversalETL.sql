-- The warehouse objects UniversalETL uses, for SQL Server: its service tables and procedures.
-- The same objects in PostgreSQL, for the stand-in: stubs/SqlServer/warehouse.sql.

create table service_tables (
   StagingTableName nvarchar(128) not null,
   DWTableName nvarchar(128) not null,
   isPartitioned bit not null default 0,
   StagingWhereColumn nvarchar(128),
   StagingWhereFormat nvarchar(20),
   StagingAlgorithm int,
   StagingAlg2_PeriodsTable nvarchar(128),
   DWPartitionColumn nvarchar(128),
   DWEventBeforeReplaceTable nvarchar(128)
)
go

-- event scripts by name
create table service_Settings (Name nvarchar(128) primary key, Value nvarchar(max))
go

-- what each run loaded: a table, and its month when it is partitioned
create table service_Stat (RunID nvarchar(36) not null, TableName nvarchar(128) not null, Partition nvarchar(6))
go

create table service_DimTables (DimName nvarchar(128) not null, DependentTable nvarchar(128) not null)
go

create table service_MG (
   MGName nvarchar(128) primary key,
   SourceView nvarchar(128),
   SourceFunction nvarchar(128),
   PartitionColumn nvarchar(128),
   WhereConditionAlg int,
   ProcessAllFuture bit
)
go

create table service_MGTables (MGName nvarchar(128) not null, DependentTable nvarchar(128) not null)
go

-- the table behind the date dimension: one row a month
create table DimMonth (YYYYMM int primary key, Year int not null, Month int not null)
go

create procedure sprCreateTable @Table nvarchar(128), @New nvarchar(128) as
begin
   declare @sql nvarchar(max) = N'if object_id(@New) is not null drop table ' + quotename(@New)
      + N'; select * into ' + quotename(@New) + N' from ' + quotename(@Table) + N' where 1 = 0'
   exec sp_executesql @sql, N'@New nvarchar(128)', @New = @New
end
go

create procedure sprReplaceTable @New nvarchar(128), @Table nvarchar(128), @Event nvarchar(128) as
begin
   declare @script nvarchar(max) = (select Value from service_Settings where Name = @Event)
   if ltrim(rtrim(isnull(@script, N''))) <> N'' exec sp_executesql @script
   declare @sql nvarchar(max) = N'drop table ' + quotename(@Table)
   exec sp_executesql @sql
   exec sp_rename @New, @Table
end
go

-- the month's rows of the partition table replace that month's rows of the table
create procedure sprMountTable @Part nvarchar(128), @Table nvarchar(128), @YYYYMM int, @Column nvarchar(128), @Event nvarchar(128) as
begin
   declare @script nvarchar(max) = (select Value from service_Settings where Name = @Event)
   if ltrim(rtrim(isnull(@script, N''))) <> N'' exec sp_executesql @script
   declare @sql nvarchar(max) = N'delete from ' + quotename(@Table) + N' where ' + quotename(@Column) + N' = @YYYYMM; '
      + N'insert into ' + quotename(@Table) + N' select * from ' + quotename(@Part) + N' where ' + quotename(@Column) + N' = @YYYYMM; '
      + N'drop table ' + quotename(@Part)
   exec sp_executesql @sql, N'@YYYYMM int', @YYYYMM = @YYYYMM
end
go

create procedure sprStatTruncate as
   truncate table service_Stat
go

create procedure sprUpdateDateDimentionByStat as
   insert into DimMonth (YYYYMM, Year, Month)
   select distinct cast(Partition as int), cast(Partition as int) / 100, cast(Partition as int) % 100
   from service_Stat s
   where Partition is not null and not exists (select 1 from DimMonth d where d.YYYYMM = cast(s.Partition as int))
go
