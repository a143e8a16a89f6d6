/*
 * Serializable client settings as public fields, defaulting to off or empty strings.
 */
using System;

namespace Tabula.PWGClient;

[Serializable]
public class Config
{
	public bool UseP2P = false;
	public string GameFolder = "";
	public string ServerAddress = "";
}
