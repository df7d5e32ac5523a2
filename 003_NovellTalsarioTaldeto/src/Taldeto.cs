/* -*- Mode: C#; tab-width: 8; indent-tabs-mode: t; c-basic-offset: 8 -*- */


using Mono.Unix.Native;

using log4net;

namespace Novell.Talsario.Taldeto 
{
	/// <summary>
	/// Order is significant: Shutdown is 0, which ShutdownManager treats as no pending request.
	/// </summary>
	public enum ShutdownType {
		Shutdown,
		Restart,
		Sleep,
		DeviceShutdown,
		DeviceRestart
	}

	public delegate void ShutdownHandler (ShutdownType type);
}
