/*
 * Immutable record of three strings, compared by value, for remediation text.
 */
namespace SelreRa.Core.QC
{
    public sealed record QcRemediationEntry(string MeaningPlain, string WhyItMatters, string WhatToDo);
}
