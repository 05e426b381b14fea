namespace eldeDor.Ui;

// What the certificate interstitial asks about: the refused address, its site and its host.
internal sealed record CertificateQuestion(string Url, string Site, string Host);
