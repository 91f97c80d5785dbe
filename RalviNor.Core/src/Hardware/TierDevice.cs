/*
 * Device the chosen tier runs on: CPU or GPU.
 */
namespace RalviNor.Core.Hardware;

public enum TierDevice
{
    Cpu,
    Gpu,
}
