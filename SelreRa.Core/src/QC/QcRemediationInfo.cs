/*
 * Defines the impact levels that QcImpactMap assigns to finding classes, and turns each level into
 * a short label or a longer summary through switch expressions that never throw.
 */
namespace SelreRa.Core.QC
{
    public enum QcImpact
    {
        /// <summary>
        /// Declared first, so it is 0 and the default of an uninitialised QcImpact; QcImpactMap
        /// returns it for every miss.
        /// </summary>
        Unspecified,
        BlocksDelivery,
        FailsSpecs,
        VisibleDefect,
        EditorialReview,
        Advisory
    }

    public static class QcImpactInfo
    {
        public static string Label(QcImpact i)
        {
            // Unspecified and any out-of-range cast value fall to the discard arm and yield an
            // empty string, not an exception.
            return i switch
            {
                QcImpact.BlocksDelivery => "Blocks delivery",
                QcImpact.FailsSpecs => "Fails specs",
                QcImpact.VisibleDefect => "Visible defect",
                QcImpact.EditorialReview => "Editorial review",
                QcImpact.Advisory => "Advisory",
                _ => ""
            };
        }

        public static string Summary(QcImpact i)
        {
            // Uses the same fallback as Label, so an empty summary pairs with an empty label.
            return i switch
            {
                QcImpact.BlocksDelivery => "Blocks delivery -- a hard fault (regulatory, corruption, offline media, or wrong container metadata). Must be fixed before the asset can ship.",
                QcImpact.FailsSpecs => "Fails common delivery specs -- out-of-legal-range or a spec violation most distributors reject. Fix, or waive with a documented exception.",
                QcImpact.VisibleDefect => "Visible defect -- inspect at full resolution; fix if the defect is real (not an intentional stylistic choice).",
                QcImpact.EditorialReview => "Editorial review -- a leader / placement / duration call. Usually intentional; confirm it matches the delivery spec.",
                QcImpact.Advisory => "Advisory -- contextual or sub-threshold information; no action required unless it informs an editorial decision.",
                _ => ""
            };
        }
    }
}
