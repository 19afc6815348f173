using Crestron.SimplSharpPro;

namespace RenvoLin
{
    /// <summary>
    /// The program's start: the processor creates it and calls InitializeSystem at boot.
    /// </summary>
    public class ControlSystem : CrestronControlSystem
    {
        public override void InitializeSystem()
        {
            new SystemConfig(this);
        }
    }
}
