/*
 * Five key choices numbered 0 to 4; an unset value means RightCtrl.
 */
namespace RalviNor.App
{
    public enum DictationKey
    {
        RightCtrl = 0,
        RightShift = 1,
        CapsLock = 2,
        ScrollLock = 3,
        Pause = 4,
    }
}
