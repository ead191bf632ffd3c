namespace McScanner.Signatures;

/// <summary>
/// Çok desenli bayt otomatı (Aho–Corasick). Durum tamponlar arasında taşınır, böylece iki
/// okuma parçasına bölünen bir desen de bulunur; boşlukta çağıran durumu 0'a çeker.
/// </summary>
public sealed class AhoCorasick
{
    private readonly int[] _next;             // durum * 256 + bayt -> durum (tam geçiş tablosu)
    private readonly int[][] _outputs;        // durumda biten desen indeksleri

    public AhoCorasick(IEnumerable<byte[]> patterns)
    {
        var children = new List<int[]> { NewRow() };
        var outputs = new List<List<int>> { new() };
        int index = 0;
        foreach (var pattern in patterns)
        {
            if (pattern.Length > 0)
            {
                int state = 0;
                foreach (var b in pattern)
                {
                    if (children[state][b] < 0)
                    {
                        children[state][b] = children.Count;
                        children.Add(NewRow());
                        outputs.Add(new());
                    }
                    state = children[state][b];
                }
                outputs[state].Add(index);
            }
            index++;
        }

        // Genişlik öncelikli: hata bağlantıları ve tam geçiş tablosu.
        var fail = new int[children.Count];
        _next = new int[children.Count * 256];
        var queue = new Queue<int>();
        for (int b = 0; b < 256; b++)
        {
            int child = children[0][b];
            _next[b] = child < 0 ? 0 : child;
            if (child > 0) queue.Enqueue(child);
        }
        while (queue.Count > 0)
        {
            int state = queue.Dequeue();
            outputs[state].AddRange(outputs[fail[state]]);
            for (int b = 0; b < 256; b++)
            {
                int child = children[state][b];
                if (child < 0)
                {
                    _next[state * 256 + b] = _next[fail[state] * 256 + b];
                    continue;
                }
                fail[child] = _next[fail[state] * 256 + b];
                _next[state * 256 + b] = child;
                queue.Enqueue(child);
            }
        }
        _outputs = outputs.Select(o => o.ToArray()).ToArray();
    }

    /// <summary>Tamponu tarar; her eşleşmede (desen indeksi, eşleşmenin bittiği adres — hariç) bildirilir.</summary>
    public void Scan(ReadOnlySpan<byte> data, ref int state, long baseAddress, Action<int, long> onMatch)
    {
        int s = state;
        for (int i = 0; i < data.Length; i++)
        {
            s = _next[s * 256 + data[i]];
            foreach (var pattern in _outputs[s]) onMatch(pattern, baseAddress + i + 1);
        }
        state = s;
    }

    private static int[] NewRow()
    {
        var row = new int[256];
        Array.Fill(row, -1);
        return row;
    }
}
