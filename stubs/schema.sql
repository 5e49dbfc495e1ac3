-- The SQL Server stand-in's database (PostgreSQL): the library's tables, the T-SQL functions its SQL calls, and sample rows.
create function isnull(anyelement, anyelement) returns anyelement language sql as 'select coalesce($1, $2)';
create function ltrim(integer) returns text language sql as 'select $1::text';
create operator + (leftarg = text, rightarg = text, function = textcat);

create table WSProcessCommit_Log (ID serial primary key, SendDateTime text, JsonData text, Account text, Password text);
create table actMain (acmYear int, acmNo int, acmWordNum text, acmWorkUnitNo text, acmWorkUserNo text, acmExt text);
create table actMain1 (acmYear int, acmNo int, acmNo1 int, acmWorkUnitNo text, acmWorkUserNo text, acmExt text);
create table BPMHistoryList (acmYear int, acmWordNum text, acmNo1 int, NodeName text, HandleAccount text, HandleDate timestamp, HandleEndFlag text);
create table sysbaseuser (paycode text, usrname text, depCode text);
create table codDepartName (dptCode text, dptName text);

-- The users (account, name, department): all of them for null, else the one with that account.
create function fn_GetBPMvw_OfficialUsersDT(text) returns table (account text, name text, department text) language sql as
'select U.paycode, U.usrname, CN.dptName from sysbaseuser U left join codDepartName CN on U.depCode = CN.dptCode where $1 is null or U.paycode = $1 order by U.paycode';

insert into codDepartName values ('D01', '總務處'), ('D02', '主計室');
insert into sysbaseuser values ('U001', '王小明', 'D01'), ('U002', '李大華', 'D01'), ('U003', '陳美玲', 'D02');
insert into actMain values (114, 1, 'A114001', 'D02', 'U003', '2001');
insert into actMain1 values (114, 1, 1, 'D01', 'U001', '1001');
insert into BPMHistoryList values
  (114, 'A114001', 1, '承辦人員(正式人員)', 'U001', '2025-01-02 09:00', '0'),
  (114, 'A114001', 1, '部門主管', 'U003', '2025-01-03 09:00', '0'),
  (114, 'A114001', 1, '部門主管', 'U002', '2025-01-04 09:00', '0'),
  (114, 'A114001', 1, '主計室', 'X999', '2025-01-05 09:00', null),
  (114, 'A114001', 1, '機關首長', 'U003', '2025-01-06 09:00', '1');
