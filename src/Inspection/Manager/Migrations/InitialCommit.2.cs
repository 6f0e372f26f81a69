using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Inspection.Manager.Migrations
{
    /// <inheritdoc />
    public partial class InitialCommit : Migration
    {
    }
}
