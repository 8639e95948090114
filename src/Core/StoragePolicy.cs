/*
 * Eligible only when the first three flags are true and the last three are false.
 */
namespace HearthSort.Core;
public static class StoragePolicy { public static bool Eligible(bool isPublic,bool isBuildPiece,bool hasOwnNetworkView,bool isPersonal,bool isMobile,bool autoDestroyEmpty)=>isPublic&&isBuildPiece&&hasOwnNetworkView&&!isPersonal&&!isMobile&&!autoDestroyEmpty; }
