// Stand-in for the game's own classes (global namespace), which no package registry serves: plain data
// holders with the fields that the plug-in reads, of the exact types that GameBindings expects.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public WorldSpaceUIPlayerName worldSpaceUIPlayerName;
    public bool isLocal, isDisabled, deadSet;
    public string playerName;
}

public class PlayerHealth : MonoBehaviour
{
    public int health, maxHealth;
    public bool healthSet, isMenuAvatar;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform headLookAtTransform, bodyTopUpTransform;
}

public class WorldSpaceUIPlayerName : MonoBehaviour
{
    public Text text;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Main }
    public static GameDirector instance;
    public gameState currentState;
    public Camera MainCamera;
    public List<PlayerAvatar> PlayerList = new();
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
}

public static class SemiFunc
{
    /// <summary>The stand-in's own: whether the current level is a menu level.</summary>
    public static bool menuLevel;
    public static bool MenuLevel() => menuLevel;
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
}

public class MenuPage : MonoBehaviour { }

public class MenuPageEsc : MonoBehaviour
{
    public static MenuPageEsc instance;
}

public class PlayerPhysPusher : MonoBehaviour { }
public class PlayerTumble : MonoBehaviour { }
public class BreakableWall : MonoBehaviour { }
public class BreakableFloor : MonoBehaviour { }
public class PhysGrabObject : MonoBehaviour { }
