/*
 * Stand-in for the student add-on, which this machine lacks; not a rebuild of it. As that add-on
 * does, it registers the bbplus.student character and its preview with the character selector;
 * entering shows the student object on the player and leaving removes it, as does dying.
 */
using BepInEx;
using GameNetcodeStuff;
using LethalCharacterSelect;
using UnityEngine;

namespace BBPlusStudent.LCIntegration
{
    [BepInPlugin("bbplus.student", "BB+ Student", "1.0.0")]
    public sealed class StudentMode : BaseUnityPlugin
    {
        private const string ObjectName = "BB+ Student";

        public static bool IsStudent(PlayerControllerB player) =>
            player != null && player.transform.Find(ObjectName) is { } student && student.gameObject.activeInHierarchy;

        /// <summary>Shows the student on the player, or removes it.</summary>
        public static void SetStudent(PlayerControllerB player, bool student)
        {
            var shown = player.transform.Find(ObjectName);
            if (!student && shown != null) Destroy(shown.gameObject);
            if (!student || shown != null) return;
            var model = new GameObject(ObjectName, typeof(SpriteRenderer));
            model.GetComponent<SpriteRenderer>().sprite = Sprite();
            model.transform.SetParent(player.transform, false);
        }

        private static Sprite Sprite() => new Sprite { texture = new Texture2D(64, 128, TextureFormat.RGBA32, false) };

        private void Awake()
        {
            CharacterSelection.Register(new CharacterProvider(CharacterSelection.StudentId, CharacterSelection.StudentName, 10,
                IsStudent, (player, entering) => null, SetStudent));
            CharacterSelection.RegisterPreview(CharacterSelection.StudentId, _ => new CharacterPreview(Sprite()));
        }

        private void Update()
        {
            foreach (var player in StartOfRound.Instance?.allPlayerScripts ?? new PlayerControllerB[0])
                if (player != null && player.isPlayerDead && IsStudent(player)) SetStudent(player, false);
        }
    }
}
