/*
 * Chooses the inference execution provider; Cpu is the zero default.
 */
namespace SelreRa.Core.Inference;

public enum ExecutionProviderMode
{
    Cpu,
    DirectML
}
