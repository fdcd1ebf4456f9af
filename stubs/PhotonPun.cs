// Stand-in for Photon PUN's PhotonView, not Photon itself: there is no network, so the host says
// which views are the local player's.
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; set; }
    }
}
