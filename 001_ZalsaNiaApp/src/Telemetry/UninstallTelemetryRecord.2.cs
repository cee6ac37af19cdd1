using ZalsaNia.Core;

namespace ZalsaNia.App.Telemetry;
