// Stand-in for Risk of Rain 2's idle and death states and an emote state as emote mods add (plain, written from the plugin's calls; not the game's code).
namespace EntityStates
{
    public class Idle : EntityState { }
    public class GenericCharacterDeath : BaseState { }
    public class EmoteState : BaseState { }
}
