/*
 * Root object of the local login file. Both constructors start it with a non-null list.
 */
namespace CynoRia.Model;

public sealed class LocalLoginData
{
    public List<LocalLoginInformation> LocalLoginList { get; set; }

    public LocalLoginData()
    {
        LocalLoginList = [];
    }

    public LocalLoginData(LocalLoginInformation localLoginInfo)
    {
        LocalLoginList = [localLoginInfo];
    }
}
