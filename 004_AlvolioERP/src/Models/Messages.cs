/*
 * Messenger records (CommunityToolkit WeakReferenceMessenger) sent after a customer or product is
 * saved, after the stock-level analysis window sets a product's cost, and when the product hub
 * selects a product.
 */
namespace Alvolio.ERP.Models.Messages;

public record CustomerSavedMessage(long Code);

public record ProductSavedMessage(long Scode);

public record ProductCjjUpdatedMessage(long Scode, decimal Cjj);

public record ProductSelectedMessage(long Scode);
