/*
 * Collects a hardware snapshot and hashes a raw HWID for an app code.
 */
using HaritaLead.Core.Models;

namespace HaritaLead.Core.Interfaces;

public interface IHwidCollector
{
    HwidSnapshot Collect();

    string ComputeServerHwidHash(string rawHwid, string appCode);
}
