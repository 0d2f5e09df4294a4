/*
 * A MudBlazor form component for string values, using the default converter.
 */
using MudBlazor;

namespace PriveRex.Shared.Controls;

public class MudFormComponentString : MudFormComponent<string, string>
{
    public MudFormComponentString() : base(new DefaultConverter<string>())
    {
    }
}
