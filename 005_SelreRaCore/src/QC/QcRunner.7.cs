namespace SelreRa.Core.QC;

public sealed partial class QcRunner
{
}
