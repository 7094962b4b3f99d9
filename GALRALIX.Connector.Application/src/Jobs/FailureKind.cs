/*
 * Sorts a failure into worth retrying or not.
 */
namespace GALRALIX.Connector.Application.Jobs;

public enum FailureKind
{
    Transient = 0,
    Permanent = 1,
}
