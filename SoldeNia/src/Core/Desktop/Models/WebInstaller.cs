/*
 * Read-only description of one downloadable installer: file name, version, download URL and
 * deployment environment, each fixed by the primary constructor.
 */
using SymeBex.Enums;
using System;

namespace SoldeNia.Core.Desktop.Models;

public class WebInstaller(string fileName, Version fileVersion, string url, DeploymentEnvironments env)
{
    public string?                FileName    { get; } = fileName;
    public Version?               FileVersion { get; } = fileVersion;
    public string?                Url         { get; } = url;
    public DeploymentEnvironments Environment { get; } = env;
}
