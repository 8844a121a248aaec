/*
 * Sections of the tutorial, with the menu as the zero value.
 */
namespace ElteRel.UI.Tutorial
{
    public enum TutorialSection
    {
        Menu,
        Basics,
        Fouls,
        Abilities
    }
}
