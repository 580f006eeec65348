/*
 * Holds the public keys allowed to sign a suspension, keyed by key id. Each value is base64 text
 * split over concatenated literals; the dictionary is filled once when the type is first used and
 * exposed only as a read-only view. To trust another key, add an entry with its id.
 */
using System;
using System.Collections.Generic;

namespace RENDAREN.Management;

/// <summary>
/// The public halves managers are allowed to suspend with, by key id.
/// </summary>
public static class ManagementTrust
{
    /// <summary>
    /// Lookups ignore the case of the key id. The indexer initializer overwrites, so a repeated id
    /// keeps only its last value without error.
    /// </summary>
    public static IReadOnlyDictionary<string, string> VendorKeys { get; } = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["rendaren-beta-2026-10"] =
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAzR2GGbQZAjyvTq4y" +
            "2JLmI1zrT7kf1m/qXN4tVE9DLmYZnhcMeD0NuZuFkPvvR9dhFJ1LYSR7UfN3" +
            "Ulj/3KTRo+xHGzzC8nq7jLmXcn146+baguia3VYuKuxeR8JyFSvcGtQBGJ/R" +
            "Iw3tkQXm3ZQZTDX2omUIv/eHyFXGgv2oJ8sf85ym9SeWt6xvCvtsaP/MPLaJ" +
            "uxACuSLMhUd8LadDVGwBmd/Xe0HruEqb6WDosKSP7WiknUmLQTSqPh5zqRsb" +
            "XbWoT/YHjSb+7Tf0esBxY+Gy8WC6EsECV6LQXoaAcgUNvkV8jCz7K5+ammhV" +
            "Pz4kCifrD9wCvJfyYnpmxFnTAd423nQJuJG+Q8NhuLV+lZavaVbkVELLocMj" +
            "fg+0youtBVLh0A9qZwHX1dUbDCYAoD09q8Cauoro4CuJrPLs9Au5nSs1XPqX" +
            "dEieXUBYLGesZ9kvOPU7AdSJZSZc/xl4Ufky2lNv9XXfPgT80tPHLCb8Xsbs" +
            "ev2fwUeGF3Uu8DDBAgMBAAE=",

        ["rendaren-2026-01"] =
            "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAzx9mh1AxXhQRTxy3" +
            "BhzwEbpZG1xf/2Hf+aaUAxsdCOPYTpsxHOamdloKVdPaRUzuIslGjqoRbCS0" +
            "Irc4v8YZlQNJeULHEXZTegNLxhxrZqhdJV1Z3mcQKgTJmEZP1UTPh6rJ5Ey6" +
            "UkeaqkxwNw7lkhjQivQYDX7fwpZ3etmV+yxBN2uprsCN3UqAR3fXRudI3BXW" +
            "9rRuHRDlQ78vw1O9/DYcuhkpVWR7fb6x5CA8uKlhzK7Z1oWyOVxV5er5S2Kd" +
            "4ZUA7h0lyr7zQ/juZ6TmlwkDB/prOtmtg9yFdKb9azCL/5LL2KACc8zG8aeq" +
            "zxSHDl1+1DIiLAbWp7tgzlelAIdYzoRen3Al9/3MkZbt7TdzvrtWs7duI9WO" +
            "8wSe4myAGcxaGIJTPer4dI6ALuffhvVliReKMA8WzpkLy+w+jQSkX+Siud7C" +
            "CUPyGjqwjdOfOFbO4O1EhfdFmTKOJ+sEHu40UgKYhPHjn/46KTzF6LuxNV3X" +
            "dbiOuEwSk/BoMB4fAgMBAAE="
    };
}
