namespace Jalvorio.Dictionaries
{
    internal partial class ProcessListDic
    {
    }
}
