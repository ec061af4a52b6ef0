// Stand-in for the game's build pieces: the live pieces, their creator, signs, chests and the
// highlight a piece flashes. Plain: no damage, support or sound.
using System.Collections.Generic;
using UnityEngine;

public sealed class Piece : MonoBehaviour
{
    private static readonly List<Piece> All = new();

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public Requirement[] m_resources = System.Array.Empty<Requirement>();

    private void Awake() => All.Add(this);
    private void OnDestroy() => All.Remove(this);

    public static List<Piece> GetAllPieces() => All;

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(All.FindAll(piece => Vector3.Distance(piece.transform.position, p) < radius));

    public void SetCreator(long uid, Splatform.PlatformUserID user) => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, uid);
    public long GetCreator() => GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_creator) ?? 0;
    public bool IsPlacedByPlayer() => GetCreator() != 0;
}

public sealed class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public int m_highlights;

    private void Awake() => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, m_health);
    public void Highlight() => m_highlights++;
}

/// <summary>A sign keeps the text typed into it in its ZDO.</summary>
public sealed class Sign : MonoBehaviour, TextReceiver
{
    public string GetText() => GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_text);
    public void SetText(string text) => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_text, text);
}

/// <summary>A chest: in use while it is open.</summary>
public sealed class Container : MonoBehaviour
{
    private bool _inUse;
    public bool IsInUse() => _inUse;
    public void SetInUse(bool inUse) => _inUse = inUse;
}

public sealed class Ship : MonoBehaviour
{
}

public sealed class Vagon : MonoBehaviour
{
}

public sealed class PieceTable : MonoBehaviour
{
}
