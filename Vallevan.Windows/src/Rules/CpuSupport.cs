/*
 * Whether the processor is supported; Unknown is the zero default.
 */
namespace Vallevan.Windows.Rules;

public enum CpuSupport
{
    Unknown,
    Supported,
    Unsupported,
}
