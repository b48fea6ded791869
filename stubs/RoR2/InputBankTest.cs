// Stand-in for the game (RoR2.InputBankTest).
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;

            public bool justPressed => down && !wasDown;
        }

        /// <summary>
        /// This stub lacks the game's skill2, jump and sprint button states.
        /// </summary>
        public ButtonState skill1;
        public ButtonState skill3;
        public ButtonState skill4;
        public Vector3 aimOrigin { get; set; }
        public Vector3 aimDirection { get; set; }
        public Vector3 moveVector { get; set; }
    }
}
