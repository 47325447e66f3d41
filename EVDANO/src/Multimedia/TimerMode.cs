namespace Multimedia
{
    /// <summary>
    /// Timer mode flags
    /// </summary>
    public enum TimerMode
    {
        OneShot = 0,
        Periodic = 1
    }

}
