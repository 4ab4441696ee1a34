// Stand-in for the game's executable, the part inside one player's game (its own load context): it sets up the
// save and language, lets BepInEx load the plug-in, builds the shop scene, joins the room, and carries out the
// host's commands for this game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace Host;

public sealed class PlayerGame
{
    /// <summary>The machine's view id is the scene's, the same in every game.</summary>
    private const int MachineViewId = 1;
    private static readonly Dictionary<string, Vector3> Spots = new()
    {
        ["front"] = new(0f, 0f, 1.2f), ["rear"] = new(0f, 0f, -1.2f), ["away"] = new(5f, 0f, 0f),
    };

    private readonly string name;
    private readonly Action<string> output;
    private readonly CosmeticShopMachine machine;

    public PlayerGame(string name, string folder, string? room, string[] options, Action<string> output)
    {
        this.name = name;
        this.output = output;
        Debug.sink = line => output($"{name} log: {line}");
        Dictionary<string, string> settings = options.Select(option => option.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
        LocalizationSettings.SelectedLocale = Locale.CreateLocale(settings.GetValueOrDefault("locale", "en"));
        string plugins = Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "BriroLin.dll"), Path.Combine(plugins, "BriroLin.dll"));
        if (settings.TryGetValue("language", out string? language))
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config")).FullName, "BriroLin.cfg"), $"[General]\nLanguage = {language}\n");

        new GameObject("Game", typeof(GameManager), typeof(GameDirector), typeof(RunManager), typeof(MetaManager), typeof(MenuManager),
            typeof(ItemInfoUI), typeof(PhysGrabber), typeof(PlayerController));
        MetaManager meta = MetaManager.instance;
        meta.cosmeticUnlocks = Indices(settings.GetValueOrDefault("owns", ""));
        meta.cosmeticEquipped = Indices(settings.GetValueOrDefault("wears", ""));
        meta.saveReady = true;
        meta.saveAllowed = settings.GetValueOrDefault("save") != "off";
        Chainloader.Start(folder);

        GameObject shop = new("Cosmetic Shop Machine", typeof(PhotonView));
        shop.GetComponent<PhotonView>().ViewID = MachineViewId;
        GameObject trigger = new("Info Text Trigger", typeof(InfoTextTrigger), typeof(Collider));
        trigger.transform.SetParent(shop.transform, false);
        trigger.transform.localPosition = new Vector3(0f, 0f, 1f);
        GameObject tumbleTarget = new("Player Tumble Target");
        tumbleTarget.transform.SetParent(shop.transform, false);
        tumbleTarget.transform.localPosition = new Vector3(0f, 0f, 1.5f);
        machine = shop.AddComponent<CosmeticShopMachine>();
        machine.animator = shop.AddComponent<CosmeticShopMachineAnimator>();
        machine.playerTumbleTarget = tumbleTarget.transform;
        if (room == null) return;
        PhotonNetwork.NickName = name;
        PhotonNetwork.JoinRoom(room);
    }

    public void Handle(string command)
    {
        string[] words = command.Split(' ');
        switch (words[0])
        {
            case "frame":
                InputManager.down = InputManager.pressed;
                InputManager.pressed = null;
                PhotonNetwork.Dispatch();
                PlayerLoop.Run();
                break;
            case "sync":
                Sync();
                break;
            case "walk":
                foreach (PlayerAvatar avatar in SemiFunc.PlayerGetAll().Where(avatar => avatar.gameObject.name == words[1]))
                    avatar.transform.position = Spots[words[2]];
                break;
            case "press":
                InputManager.pressed = InputKey.Interact;
                output($"{name} pressed Interact");
                break;
            case "pick" or "hover" or "cancel":
                Picker(words[0], words.ElementAtOrDefault(1));
                break;
            case "leave":
                PhotonNetwork.LeaveRoom();
                break;
            case "show":
                Show();
                break;
        }
    }

    private static List<int> Indices(string ids) => ids.Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(id => MetaManager.instance.cosmeticAssets.FindIndex(asset => asset.assetId == id)).ToList();

    private static string Ids(IEnumerable<int> indices)
        => string.Join(", ", indices.Select(index => MetaManager.instance.cosmeticAssets.ElementAtOrDefault(index)?.assetId ?? "#" + index));

    /// <summary>One avatar for each player present, the local one marked, as the game spawns them.</summary>
    private void Sync()
    {
        Dictionary<int, string> players = PhotonNetwork.InRoom
            ? PhotonNetwork.PlayerList.ToDictionary(player => player.ActorNumber, player => player.NickName)
            : new() { [1] = name };
        List<PlayerAvatar> avatars = SemiFunc.PlayerGetAll();
        foreach (PlayerAvatar gone in avatars.Where(avatar => !players.ContainsKey(avatar.photonView.OwnerActorNr)).ToArray())
        {
            avatars.Remove(gone);
            UnityEngine.Object.Destroy(gone.gameObject);
        }
        foreach ((int actor, string player) in players.Where(player => !avatars.Any(avatar => avatar.photonView.OwnerActorNr == player.Key)))
        {
            GameObject body = new(player, typeof(PhotonView), typeof(PlayerCosmetics), typeof(PlayerAvatar));
            body.transform.position = Spots["away"];
            PhotonView view = body.GetComponent<PhotonView>();
            view.ViewID = actor * 1000 + 1;
            view.OwnerActorNr = actor;
            PlayerAvatar avatar = body.GetComponent<PlayerAvatar>();
            avatar.Setup(player, actor == (PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer!.ActorNumber : 1));
            avatars.Add(avatar);
        }
    }

    private void Picker(string action, string? id)
    {
        REPOPopupPage? page = OpenPage;
        if (!page)
        {
            output($"{name} has no picker open");
            return;
        }
        REPOButton[] buttons = Descendants(page!.scrollView).Select(child => child.GetComponent<REPOButton>()).Where(button => button).ToArray();
        REPOButton? tile = buttons.FirstOrDefault(button => id != null && button.gameObject.name.EndsWith(" " + id));
        output(action == "cancel" || tile ? $"{name} did {action} {id}".TrimEnd() : $"{name} sees no tile {id}");
        if (action == "hover")
            foreach (REPOButton button in buttons) button.menuButton.Hover(button == tile);
        else if (action == "cancel") buttons[0].onClick();
        else tile?.onClick();
    }

    private void Show()
    {
        ItemInfoUI info = ItemInfoUI.instance;
        output($"{name} prompt: {(info.shownText.Length > 0 ? info.shownText : "none")}");
        REPOPopupPage? page = OpenPage;
        output($"{name} picker: " + (page ? string.Join(" | ", Picker(page!)) : "closed"));
        Transform? frame = Children(machine.transform).FirstOrDefault(child => child.GetComponent<Canvas>());
        string icon = frame && frame!.gameObject.activeInHierarchy ? Icon(frame) : "";
        CosmeticAsset? gift = MetaManager.instance.cosmeticAssets.Find(asset => icon.EndsWith(":" + asset.name));
        output($"{name} frame: " + (icon.Length > 0 ? $"{gift?.assetId ?? "?"}, icon {icon}" : "hidden"));
        output($"{name} machine: {machine.stateCurrent}, {machine.Interaction("player ")}");
        output($"{name} owns: {Ids(MetaManager.instance.cosmeticUnlocks)}");
        output($"{name} wears: {Ids(MetaManager.instance.cosmeticEquipped)}");
    }

    /// <summary>The title, then each scroll element in order (a row of tiles in brackets), then what the preview wears.</summary>
    private static IEnumerable<string> Picker(REPOPopupPage page)
    {
        yield return page.gameObject.name;
        foreach (Transform element in Children(page.scrollView))
            yield return element.GetComponent<REPOElement>()
                ? element.gameObject.name
                : "[" + string.Join(", ", Children(element).Select(tile => $"{tile.gameObject.name} {Icon(tile)}")) + "]";
        yield return "preview wears " + Ids(page.GetComponentInChildren<PlayerCosmetics>().worn);
    }

    /// <summary>The icon shown inside the element: the sprite's name tells where it came from.</summary>
    private static string Icon(Transform element) => Descendants(element).Select(child => child.GetComponent<Image>())
        .FirstOrDefault(image => image && image.enabled && image.sprite)?.sprite!.name ?? "(no icon)";

    private static REPOPopupPage? OpenPage => MenuManager.instance.currentMenuPage ? MenuManager.instance.currentMenuPage!.GetComponent<REPOPopupPage>() : null;

    private static IEnumerable<Transform> Children(Transform parent) => Enumerable.Range(0, parent.childCount).Select(parent.GetChild);

    private static IEnumerable<Transform> Descendants(Transform parent) => Children(parent).SelectMany(child => Descendants(child).Prepend(child));
}
