/*
 * Declares the fish-type, completion and name-or-bait search enums.
 */
namespace CarbunclePartner.Data;

public enum FishTypeFilter { All, Big, Common, Collectable, Aquarium }
public enum CompletionFilter { All, Caught, Uncaught }
public enum SearchMode { Name, Bait }
