using RealTimeTranslator.Core.Models;

namespace RealTimeTranslator.Core.Services.Audio;
