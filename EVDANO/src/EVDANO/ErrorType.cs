namespace EVDANO
{
    public enum ErrorType
    {
        Message = 1,
        Error = 2,
        Fatal = 4
    }
}
