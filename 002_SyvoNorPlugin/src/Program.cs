/*
 * Restores a backup zip into SimHub's PluginsData/Common folder through PersonalDataRecovery,
 * returning exit code 2 for a wrong argument count, 1 with the exception message on any failure,
 * and 0 on success.
 */
using System;
using System.IO;
using System.Diagnostics;
using SyvoNor.Core;
using static System.Console;
/// <summary>
/// Whether a SimHubWPF or SimHub process is running is passed to Restore, not acted on here; both
/// paths are made absolute first, so relative arguments resolve against the current directory.
/// </summary>
class Program{static int Main(string[] args){if(args.Length!=2){Error.WriteLine("Usage: SyvoNor.Recovery <SimHub-folder> <backup.zip>. Close SimHub first. Restores private data locally; restart SimHub afterwards.");return 2;}try{bool hostRunning=Process.GetProcessesByName("SimHubWPF").Length!=0||Process.GetProcessesByName("SimHub").Length!=0;var root=Path.Combine(Path.GetFullPath(args[0]),"PluginsData","Common");new PersonalDataRecovery(Path.Combine(root,"SyvoNor"),Path.Combine(root,"SyvoNorPlugin.GeneralSettings.json"),Path.Combine(root,"SyvoNor-backups")).Restore(Path.GetFullPath(args[1]),hostRunning);WriteLine("Verified snapshot restored; current data was backed up and prior files retained. Restart SimHub.");return 0;}catch(Exception ex){Error.WriteLine("Recovery did not complete: "+ex.Message);return 1;}}}
