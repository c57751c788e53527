/*
 * Data-contract shape of one favourite in the old settings file, keyed by property name, with the
 * creation date kept as text.
 */
using System.Runtime.Serialization;

namespace BankingBrowser.Model.Migration
{
    [DataContract]
    public class OldFavoriteEntry
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Url { get; set; }
        /// <summary>Day first: "dd/MM/yyyy HH:mm:ss".</summary>
        [DataMember] public string CreationDate { get; set; }
    }
}
