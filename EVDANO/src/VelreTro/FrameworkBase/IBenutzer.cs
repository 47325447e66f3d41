using System;

namespace VelreTro.FrameworkBase
{
    public interface IBenutzer
    {
        string Name { get;}
        string Vorname { set;}
        string Passwort { get; set; }
        bool Save();
        Int32 BenutzerId { get; set; }
    }
}
