// Stand-in for the Rewired input library (not available here): the plug-in only imports the namespace and
// calls nothing in it, so it holds one empty type.
namespace Rewired
{
    public sealed class Player { }
}
