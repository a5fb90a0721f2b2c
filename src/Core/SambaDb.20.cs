namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
}
