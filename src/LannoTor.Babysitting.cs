using BepInEx;

namespace LannoTor
{
    internal partial class LannoTor : BaseUnityPlugin
    {

    }
}
