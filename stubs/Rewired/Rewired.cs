// Stand-in for the Rewired input library (not available here): each player is a plain table of
// button states keyed by action id, set by the host; "down"/"up" compare with the previous frame.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();
    }

    public sealed class PlayerHelper
    {
        private readonly List<Player> list = new List<Player>();

        public Player GetPlayer(int playerId)
        {
            while (list.Count <= playerId) list.Add(new Player(list.Count));
            return list[playerId];
        }
    }

    public sealed class Player
    {
        // A change set between frames becomes visible on the next frame, like UnityEngine.Input.
        private sealed class Button
        {
            public bool before, after;
            public int switchFrame;
            public bool At(int frame) => frame >= switchFrame ? after : before;
        }

        private readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();
        public int id { get; }

        internal Player(int id) { this.id = id; }

        // Host side: press or release an action.
        public void SetButton(int actionId, bool down)
        {
            if (!buttons.TryGetValue(actionId, out Button b)) buttons[actionId] = b = new Button();
            if (Time.frameCount >= b.switchFrame) b.before = b.after;
            b.after = down;
            b.switchFrame = Time.frameCount + 1;
        }

        public bool GetButton(int actionId) => buttons.TryGetValue(actionId, out Button b) && b.At(Time.frameCount);
        public bool GetButtonDown(int actionId) => buttons.TryGetValue(actionId, out Button b) && b.At(Time.frameCount) && !b.At(Time.frameCount - 1);
        public bool GetButtonUp(int actionId) => buttons.TryGetValue(actionId, out Button b) && !b.At(Time.frameCount) && b.At(Time.frameCount - 1);
    }
}
