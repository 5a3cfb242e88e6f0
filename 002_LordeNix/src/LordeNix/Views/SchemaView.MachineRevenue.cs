/*
 * Builds a plain-text revenue report for one bid by reading the bid's type, loading its machines
 * that are not marked removed, and summing their hammer, premium, fee and unit-cost columns. The
 * text then explains that bid type's formula and checks the stored per-machine Revenue total
 * against hammer plus premium. A nested tracer writes the method's exit line from the finally
 * block, so it runs on every return path.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dapper;

namespace LordeNix.Views
{
    /// <summary>
    /// View for displaying and editing database schema
    /// </summary>
    public partial class SchemaView : BaseView
    {
        /// <summary>
        /// Returns the report text instead of throwing for an ArgumentException, which ends up as
        /// an ERROR line after whatever was already written; other exceptions still propagate once
        /// the exit trace has run.
        /// </summary>
        private async Task<string> CalculateMachineRevenueBasedOnBidTypeAsync(string bidUid)
        {
            var summary = new System.Text.StringBuilder();
            try
            {
                // Both queries share this connection, which is disposed when the method leaves by
                // any path, including the early return below.
                using var connection = await _db.OpenConnectionAsync();

                // Get bid type
                var bidType = await connection.QueryFirstOrDefaultAsync<string>(
                    "SELECT BidType FROM Bids WHERE Uid = @BidUid", new { BidUid = bidUid });

                // Both a missing bid row and a null or empty BidType end here, and the early
                // return still passes through the finally block.
                if (string.IsNullOrEmpty(bidType))
                {
                    return "❌ No bid type found";
                }

                summary.AppendLine($"Bid Type: {bidType}");

                // Get all machines for this bid
                var machines = await connection.QueryAsync(@"
                    SELECT 
                        Uid,
                        Hammer,
                        Premium,
                        SOLDAmount,
                        UnitCost,
                        NumberOfUnits,
                        Fees,
                        Revenue
                    FROM Machines
                    WHERE RenvaLinUid = @BidUid
                    AND IsRemoved = 0",
                    new { BidUid = bidUid });

                // The rows are materialised once because they are both counted and looped over
                // here, and summed again later for the grid check.
                var machinesList = machines.ToList();
                summary.AppendLine($"Total Machines: {machinesList.Count}");
                summary.AppendLine();

                // Calculate revenue
                double totalHammerRevenue = 0;
                double totalPremiumRevenue = 0;
                double totalFees = 0;
                double totalCost = 0;

                foreach (var machine in machinesList)
                {
                    // Rows are dynamic, so a NULL column reaches here as null and counts as 0
                    // instead of failing the conversion to double.
                    double hammer = machine.Hammer ?? 0;
                    double premium = machine.Premium ?? 0;
                    double fees = machine.Fees ?? 0;
                    double cost = machine.UnitCost ?? 0;

                    totalHammerRevenue += hammer;
                    totalPremiumRevenue += premium;
                    totalFees += fees;
                    totalCost += cost;
                }

                summary.AppendLine("═══════════════════════════════════");
                summary.AppendLine($"Total HAMMER Revenue: ${totalHammerRevenue:N2}");
                summary.AppendLine($"Total PREMIUM Revenue: ${totalPremiumRevenue:N2}");
                summary.AppendLine($"Total Fees: ${totalFees:N2}");
                summary.AppendLine($"Total Cost: ${totalCost:N2}");
                summary.AppendLine();

                // The comparison is exact and case-sensitive, so any type other than exactly
                // "Renvalin" falls into the Lighthouse branch.
                if (bidType == "Renvalin")
                {
                    double buyerRevenue = totalHammerRevenue + totalPremiumRevenue;
                    summary.AppendLine("RENVALIN LOGIC:");
                    summary.AppendLine($"Buyer Revenue should be: ${buyerRevenue:N2} (HAMMER + PREMIUM)");
                    summary.AppendLine($"Premium = Total Bid Increase");
                    summary.AppendLine($"HAMMER = Reserve Price");
                }
                else // Lighthouse
                {
                    // For example, hammer 1000 plus premium 100 gives buyer revenue 1100, and a
                    // cost of 50 leaves 1050 for the consignor; fees are not used.
                    double buyerRevenue = totalHammerRevenue + totalPremiumRevenue;
                    double machineRevenue = buyerRevenue - totalCost;
                    summary.AppendLine("LIGHTHOUSE LOGIC:");
                    summary.AppendLine($"Buyer Revenue should be: ${buyerRevenue:N2} (HAMMER + PREMIUM)");
                    summary.AppendLine($"Machine Revenue (paid to consignor): ${machineRevenue:N2} (Buyer Revenue - COST)");
                    summary.AppendLine($"HAMMER = Final Auction Price");
                    summary.AppendLine($"PREMIUM = Hammer × Buyer's Premium %");
                    summary.AppendLine($"COST = Hammer × Min Commission %");
                    summary.AppendLine($"BWEXPENSE = Admin Fees");
                    summary.AppendLine($"NOTE: Consignor receives Buyer Revenue minus COST.");
                    summary.AppendLine($"Fees are NOT included in revenue calculation.");
                    summary.AppendLine($"Commission % does not affect Machine Revenue calculation.");
                }

                // Compare to Grid display
                var gridRevenue = machinesList.Sum(m => (double)(m.Revenue ?? 0));
                summary.AppendLine();
                summary.AppendLine("GRID DISPLAY:");
                summary.AppendLine($"Grid Total Revenue: ${gridRevenue:N2}");

                // The expected value is hammer plus premium for both bid types, so the consignor
                // figure from the Lighthouse branch is never compared with the grid.
                double expectedRevenue = (totalHammerRevenue + totalPremiumRevenue);
                // A gap of up to 0.01 is allowed for floating-point rounding, so a grid total of
                // 1100.005 against 1100 still counts as correct.
                if (Math.Abs(gridRevenue - expectedRevenue) > 0.01)
                {
                    summary.AppendLine($"⚠️ MISMATCH: Grid shows ${gridRevenue:N2}, should be ${expectedRevenue:N2}");
                    // Checked only when there is a mismatch; it flags the case where the stored
                    // totals match the summed unit cost instead of the expected revenue.
                    if (Math.Abs(gridRevenue - totalCost) < 0.01)
                    {
                        summary.AppendLine($"❌ GRID SHOWS COST AS REVENUE - BUG!");
                    }
                }
                else
                {
                    summary.AppendLine($"✅ Grid calculation correct");
                }
            }
            catch (ArgumentException argEx)
            {
                summary.AppendLine();
                summary.AppendLine($"ERROR: {argEx.Message}");
            }
            finally
            {
                _logger.LogMethodExit();
            }

            return summary.ToString();
        }

        /// <summary>
        /// Static and stateless, so all instances of the view share the one tracer.
        /// </summary>
        private static readonly MethodTrace _logger = new();

        /// <summary>Writes the name of the method being left to the trace listeners.</summary>
        private sealed class MethodTrace
        {
            /// <summary>
            /// CallerMemberName fills in the calling method's name at compile time, so callers pass
            /// no argument.
            /// </summary>
            public void LogMethodExit([System.Runtime.CompilerServices.CallerMemberName] string method = "")
                => System.Diagnostics.Trace.WriteLine("Exit " + method);
        }
    }
}
