/*
 * Declares, inside ProjectsView, a private enumeration of six recap row kinds, numbered
 * consecutively from zero.
 */
using LordeNix.Data;
using ClosedXML.Excel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Data.SqlClient;
using Dapper;
using Microsoft.Identity.Client;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace LordeNix.Views
{
    public partial class ProjectsView : BaseView
    {
        /// <summary>
        /// Explicit values keep each member's integer fixed even if the members are reordered.
        /// </summary>
        private enum RecapRowKind
        {
            BidHeader = 0,
            GroupLabel = 1,
            Section = 2,
            Item = 3,
            SectionSub = 4,
            BidTotal = 5,
        }
    }
}
