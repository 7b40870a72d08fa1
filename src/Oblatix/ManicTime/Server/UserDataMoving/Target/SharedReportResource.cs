/*
 * Turns a SharedReport into a transfer shape that holds its id, hash, name, tag combinations and
 * billable filter type.
 */
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class SharedReportResource
    {
        public int Id { get; set; }
        public string Hash { get; set; }
        public string Name { get; set; }
        public string[] TagCombinations { get; set; }
        public int BillableFilterType { get; set; }

        /// <summary>
        /// Copies each field one-to-one with no conversion. A null sharedReport throws
        /// NullReferenceException when its first property is read.
        /// </summary>
        public static SharedReportResource Create(SharedReport sharedReport)
        {
            return new SharedReportResource
            {
                Id = sharedReport.Id,
                Hash = sharedReport.Hash,
                Name = sharedReport.Name,
                TagCombinations = sharedReport.TagCombinations,
                BillableFilterType = sharedReport.BillableFilterType
            };
        }
    }
}
