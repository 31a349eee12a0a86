namespace RealTimeTranslator.Core.Interfaces;
