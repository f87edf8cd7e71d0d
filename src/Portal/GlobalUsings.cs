// The rule groups of MyEnt, which the business layer names as CrmGroup.X, ViewGroup.X and so on.
global using AmeGroup = MyEnt.AmeGroup;
global using CdGroup = MyEnt.CdGroup;
global using ClsGroup = MyEnt.ClsGroup;
global using CrmGroup = MyEnt.CrmGroup;
global using FinGroup = MyEnt.FinGroup;
global using ItGroup = MyEnt.ItGroup;
global using KnGroup = MyEnt.KnGroup;
global using SysGroup = MyEnt.SysGroup;
global using ViewGroup = MyEnt.ViewGroup;
global using WrGroup = MyEnt.WrGroup;
// The rule types of the workflow and system groups, which ProcessBiz names without a using.
global using MyEnt.WrGroup;
global using MyEnt.SysGroup;
