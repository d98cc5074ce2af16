namespace ZalveRo.Services;
public sealed record FlightRun(int Checked, int Problems, string Error);
