/*
 * Data-contract shape of one trusted-site entry in the old settings file, keyed by property name,
 * without an Id, dates or category.
 */
using System.Runtime.Serialization;

namespace BankingBrowser.Model.Migration
{
    [DataContract]
    public class OldWhitelistEntry
    {
        [DataMember] public string Title { get; set; }
        [DataMember] public string Domain { get; set; }
        [DataMember] public string Favicon { get; set; }
        [DataMember] public bool Display { get; set; }
    }
}
