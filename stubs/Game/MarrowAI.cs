// Stand-in for the game's Marrow AI classes (not rebuilt).
using UnityEngine;

namespace Il2CppSLZ.Marrow.AI;

public class TriggerRefProxy : Component { public GameObject? root; }
