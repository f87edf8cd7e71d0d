-- Schema of the BPM engine database Activiti (PostgreSQL): the ACT_* tables the stand-in keeps.
-- Names are unquoted, as the given SQL of ProcessBiz writes them, so they fold to lower case.
-- NAME_ and DESCRIPTION_ are citext: the engine ran on SQL Server's case-insensitive collation, and
-- the given SQL asks for task names 'userTask', 'usertask' and 'UserTask' alike.
create extension if not exists citext;

-- SQL Server's count returns int, and the given counters cast count(1) to int: over an integer
-- argument count answers integer here too (count(*) and count(column) stay bigint).
create function count_int_step(n integer, x integer) returns integer
  language sql immutable as 'select n + case when x is null then 0 else 1 end';
create aggregate count(integer) (sfunc = count_int_step, stype = integer, initcond = '0');

-- Ids of instances, tasks and variables.
create sequence act_id_seq;

create table ACT_RE_PROCDEF (
  ID_ varchar(64) primary key,
  KEY_ varchar(255) not null,
  VERSION_ integer not null,
  NAME_ varchar(255)
);

create table ACT_HI_PROCINST (
  ID_ varchar(64) primary key,
  PROC_INST_ID_ varchar(64) not null,
  PROC_DEF_ID_ varchar(64) not null,
  BUSINESS_KEY_ varchar(255),
  START_USER_ID_ varchar(255),
  START_TIME_ timestamp not null,
  END_TIME_ timestamp
);

create table ACT_RU_TASK (
  ID_ varchar(64) primary key,
  PROC_DEF_ID_ varchar(64) not null,
  PROC_INST_ID_ varchar(64) not null,
  NAME_ citext,
  DESCRIPTION_ citext,
  ASSIGNEE_ varchar(255),
  CREATE_TIME_ timestamp not null
);

create table ACT_HI_TASKINST (
  ID_ varchar(64) primary key,
  PROC_DEF_ID_ varchar(64) not null,
  PROC_INST_ID_ varchar(64) not null,
  NAME_ citext,
  DESCRIPTION_ citext,
  ASSIGNEE_ varchar(255),
  START_TIME_ timestamp not null,
  END_TIME_ timestamp,
  DURATION_ bigint,
  DELETE_REASON_ varchar(4000)
);

-- Process variables, all strings; the runtime rows go when the instance ends.
create table ACT_RU_VARIABLE (
  ID_ varchar(64) primary key,
  PROC_INST_ID_ varchar(64) not null,
  NAME_ varchar(255) not null,
  TEXT_ varchar(4000),
  unique (PROC_INST_ID_, NAME_)
);

create table ACT_HI_VARINST (
  ID_ varchar(64) primary key,
  PROC_INST_ID_ varchar(64) not null,
  NAME_ varchar(255) not null,
  TEXT_ varchar(4000),
  unique (PROC_INST_ID_, NAME_)
);

create index act_ru_task_assignee on ACT_RU_TASK (ASSIGNEE_);
create index act_hi_taskinst_assignee on ACT_HI_TASKINST (ASSIGNEE_);

-- The process definitions the settings name (ProcessDefinitionKey, InformProcessDefinitionKey,
-- InformTaskProcessDefinitionKey); the to-do and done lists group tasks by these id prefixes.
insert into ACT_RE_PROCDEF (ID_, KEY_, VERSION_, NAME_) values
  ('WorkRelation:1:1', 'WorkRelation', 1, '工作流程'),
  ('Inform:1:2', 'Inform', 1, '通知'),
  ('InformTask:1:3', 'InformTask', 1, '会签通知');
