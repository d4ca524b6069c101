using System.Collections.Generic;
using UnityEngine;

namespace CompanyRnD;

/// <summary>
/// Keeps a battery's exact charge behind the whole percents sent over the wire. A reading that
/// matches the newest send, or an earlier send that is still coming back late, gives the exact
/// charge again; any other reading (charging, or another player firing) is a real change and
/// passes through.
/// </summary>
internal class ExactCharge
{
    // How long a send's rounded percent may still come back from the host.
    private const float Late = 3f;

    private readonly List<(int wire, float time)> sends = new();
    private float exact;

    public void Sent(float exact, int wirePercent, float time = float.NaN)
    {
        if (float.IsNaN(time)) time = Time.time;
        this.exact = exact;
        sends.RemoveAll(s => time - s.time > Late);
        sends.Add((wirePercent, time));
    }

    public float Now(float reading, float time = float.NaN)
    {
        if (sends.Count == 0) return reading;
        if (float.IsNaN(time)) time = Time.time;
        int wire = Mathf.RoundToInt(reading * 100f);
        for (int i = sends.Count - 1; i >= 0; i--)
            if (sends[i].wire == wire && (i == sends.Count - 1 || time - sends[i].time <= Late)) return exact;
        return reading;
    }
}
