// Stand-in for VisualHint's Smart PropertyGrid (not available): src/ names the grid only as a
// parameter type of IUiProperties and calls none of its members.
namespace VisualHint.SmartPropertyGrid
{
    public class PropertyGrid
    {
    }
}
