namespace SelreRa.Core.Proof;
