namespace Multimedia
{
    public struct TimerCaps
    {
        public int periodMin;
        public int periodMax;
    }
}
