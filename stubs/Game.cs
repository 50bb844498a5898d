// Stand-in for the game's own classes: a player's movement, with its name, speed, health, private speed boost
// and frog form, and the spell page. Health only falls here; nothing in the stand-in kills or respawns a player.
using FishNet.Object;
using UnityEngine;

public class PlayerMovement : NetworkBehaviour
{
    public string playername;
    public float currentSpeed;
    public float playerHealth = 100f;
    public bool isFrog;
    private float stewspeedboost = 0f;

    public void NonRpcDamagePlayer(float damage, GameObject ownerobj, string causeofdeath)
    {
        playerHealth -= damage;
    }

    private void UndoFrogRpc()
    {
        isFrog = false;
    }
}

public class PageController : MonoBehaviour
{
}
