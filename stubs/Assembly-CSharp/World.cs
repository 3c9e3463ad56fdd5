// Stands in for the game's audio occlusion, vehicle, enemies and the driver's input (plain; GameInput is stand-in only).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
}

public partial class EnemyAI : MonoBehaviour
{
}

// Stand-in only: the driver's input, set by a test.
public static partial class GameInput
{
    public static Vector2 Move;
    public static bool Gas;
    public static bool Brake;
}

public partial class VehicleController : MonoBehaviour
{
    public bool localPlayerInControl;
    public Vector2 moveInputVector;
    public bool drivePedalPressed;
    public bool brakePedalPressed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (localPlayerInControl)
            GetVehicleInput();
    }

    // Reads the driver's input.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetVehicleInput()
    {
        moveInputVector = GameInput.Move;
        drivePedalPressed = GameInput.Gas;
        brakePedalPressed = GameInput.Brake;
    }
}
