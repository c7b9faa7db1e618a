/*
 * Four client states; Idle has value zero, so unset fields default to it.
 */
namespace Alvolio;

public enum ClientState { Idle, Connected, Busy, Closed }
