/*
 * Three setup states for a support feature: initialized, uninitialized, or error.
 */
namespace BraviLia.ProjectWise {
    internal enum ProjectWiseSupportStatus {
        Initialized,
        Uninitialized,
        Error
    }
}
