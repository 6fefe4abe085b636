/*
 * Decides which notifier character and which gallery items a user may use, depending on
 * subscription.
 */
namespace Torterix.Core;

public static class CreativeAccess
{
 public const string ButlerBobId="butler-bob";
 public static bool IsOriginalButlerBob(Character character)=>character.Edition=="incredimail-retro"&&character.Id==ButlerBobId;
 public static bool CanUseNotifier(Character character,bool subscribed)=>subscribed||IsOriginalButlerBob(character);
 /// <summary>
 /// Unsubscribed users get only the ButlerBobId character, or null. Subscribed users pick from
 /// their chosen edition, at random or by Animal id, otherwise the first. With no match in that
 /// edition they fall back to that character or the catalog's first.
 /// </summary>
 public static Character? DeliveryCharacter(CreativeCatalog catalog,UserSettings preferences,bool subscribed)
  {var original=catalog.Characters.FirstOrDefault(IsOriginalButlerBob);if(!subscribed)return original;
   var available=catalog.Characters.Where(c=>c.Edition==preferences.NotifierEdition).ToList();if(available.Count==0)return original??catalog.Characters.FirstOrDefault();
   return preferences.RandomNotifiers?available[Random.Shared.Next(available.Count)]:available.FirstOrDefault(c=>c.Id==preferences.Animal)??available[0];
  }
 /// <summary>
 /// A null item or a Letters item needs Stationery. Any other item needs Gallery characters.
 /// </summary>
 public static string? RequiredGalleryFeature(CreativeItem? item,bool subscribed)
  =>subscribed||item is {Kind:"Animations",Id:"courier-classic-pip"}?null:item is {Kind:not "Letters"}?"Gallery characters":"Stationery";
}
