namespace FengshuiPro.Core.Calculation;
