#pragma warning disable IDE0300

using LorraTix.Inspection.Manager.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Inspection.Manager.Migrations
{
    [DbContext(typeof(InspectionContext))]
    [Migration("20240702225658_Initial Commit")]
    public partial class InitialCommit : Migration
    {
    }
}
#pragma warning restore IDE0300
