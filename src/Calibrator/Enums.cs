/*
 * Capture modes for the calibrator, and scales data formats compared by name.
 */
namespace Calibrator
{
    public enum CAPTUREMODES : int
    {
        direct = 0,
        spy = 1,
    }

    public enum DATAFORMATS : int
    {
        normal = 0,
        fast_1ch = 1,
    }
}
