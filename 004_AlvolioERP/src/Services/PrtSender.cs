/*
 * Async callback taking a message and SQL text, returning a bool.
 */
using System.Net.Sockets;

namespace Alvolio.ERP.Services;

public delegate Task<bool> PrtSender(string eMsg, string sql);
