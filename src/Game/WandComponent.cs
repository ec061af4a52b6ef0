using UnityEngine;

namespace ValheimCapsules.Game;

/// <summary>On the seed's in-hand model: while a ghost is out, hands the mouse wheel's notches to the controller.</summary>
internal sealed class WandComponent : MonoBehaviour
{
    private void Update()
    {
        CapsuleController controller = CapsuleController.Instance;
        if (controller != null && controller.IsPlanting)
            controller.ScrollAccum += ZInput.GetMouseScrollWheel();
    }
}
