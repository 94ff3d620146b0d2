// Stand-in for the Photon network library (Photon.Pun, Photon.Realtime), which no package registry
// serves: a view with its owner and the owner's nickname, no networking.
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public Photon.Realtime.Player Owner { get; set; }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName { get; set; }
    }
}
