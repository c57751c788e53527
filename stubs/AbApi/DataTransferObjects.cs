// Stand-in for the maker's AbApi library (not served by any registry): the registration records
// kept on this machine.
using System;

namespace AbApi.Model.DataTransferObjects
{
    public class User
    {
        public string Email { get; set; }
    }

    public class LiteRegistration
    {
        public Version Version { get; set; }
        public bool Activated { get; set; }
        public DateTime ActivationLinkSend { get; set; } = DateTime.MinValue;
    }

    public class Program
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public LiteRegistration LiteRegistration { get; set; }
    }
}
