using System.Windows.Forms;

namespace Valnovik.Common;

public enum TextFlow
{
    Neutral = 0,
    LeftToRight = 1,
    RightToLeft = 2
}
