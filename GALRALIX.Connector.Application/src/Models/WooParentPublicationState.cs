/*
 * The two states a WooCommerce parent can be set to.
 */
namespace GALRALIX.Connector.Application.Models;

public enum WooParentPublicationState { Draft = 0, Hidden = 1 }
