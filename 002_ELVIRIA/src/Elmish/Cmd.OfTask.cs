using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Elmish;

public static partial class Cmd
{
    public static partial class OfTask
    {

    }
}
