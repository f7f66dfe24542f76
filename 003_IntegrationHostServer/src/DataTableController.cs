/*
 * The folders of data tables shipped with the program, beside the shared table folder
 * (<TableProgramDataPath>/Landario/DataTables): the installed layout keeps them in DataTables
 * beside the program's own folder, a development build in DataTables inside its output folder.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

public sealed partial class DataTableController : ControllerBase
{
    internal static string BuiltInDataTablesDirectory() => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "DataTables"));

    internal static string DevelopmentDataTablesDirectory() => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "DataTables"));
}
