/*
 * Three-value setting whose zero member, Auto, is what default initialization yields.
 */
namespace RalviNor.App
{
    public enum Acceleration
    {
        Auto = 0,
        CpuOnly = 1,
        Gpu = 2,
    }
}
