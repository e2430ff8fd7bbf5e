/*
 * The states a class can be in; Active is the zero default.
 */
namespace SelreRa.Core.Inference;

public enum ClassState { Active, PendingTrain, Disabled, Experimental }
