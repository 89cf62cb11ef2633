// Stand-in for the absent LANNOLOR.DHIfl assembly: the licence wrapper creates this class before
// its native calls, and the stand-in needs nothing of it.
namespace LANNOLOR.DHIfl
{
    public class LANNOLORImportBase
    {
    }
}
