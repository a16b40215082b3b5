window.PANEL_LAYOUT_DATA = {
  "panels": [
    { "fullPanel": "1/A3", "axes": "A", "rows": "1", "coordinate": "c1", "widthMm": 2000, "heightMm": 1000, "rotationDeg": 0,
      "cadBox": { "minX": 0, "minY": 0, "maxX": 2000, "maxY": 1000 },
      "fixtures": [
        { "number": 1, "lengthM": 1.5, "cableLengthMm": 500, "heightM": 3.0, "radiusMm": 25.5, "xMm": 250, "yMm": 500 },
        { "number": 2, "lengthM": 1.5, "cableLengthMm": 700, "heightM": 2.8, "radiusMm": 25.5, "xMm": 750, "yMm": 500 },
        { "number": 3, "lengthM": 1.5, "cableLengthMm": 900, "heightM": 2.6, "radiusMm": 25.5, "xMm": 1250, "yMm": 500 },
        { "number": 4, "lengthM": 1.5, "cableLengthMm": 1100, "heightM": 2.4, "radiusMm": 25.5, "xMm": 1750, "yMm": 500 } ] },
    { "fullPanel": "2/B3", "axes": "B", "rows": "1", "coordinate": "c1", "widthMm": 1500, "heightMm": 1000, "rotationDeg": 90,
      "cadBox": { "minX": 3000, "minY": 0, "maxX": 4000, "maxY": 1500 },
      "fixtures": [
        { "number": 1, "lengthM": 1.0, "heightM": 3.5, "xMm": 250, "yMm": 500 },
        { "number": 2, "lengthM": 1.0, "cableLengthMm": 300, "heightM": 3.5, "xMm": 750, "yMm": 500 },
        { "number": 3, "lengthM": 1.0, "heightM": 3.5, "xMm": 1250, "yMm": 500 } ] },
    { "fullPanel": "2/B4", "axes": "B", "rows": "2", "coordinate": "c1", "widthMm": 1500, "heightMm": 1000, "rotationDeg": 0,
      "cadBox": { "minX": 3000, "minY": 2000, "maxX": 4500, "maxY": 3000 },
      "fixtures": [
        { "number": 1, "lengthM": 0.8, "heightM": 4.0, "xMm": 250, "yMm": 500 },
        { "number": 2, "lengthM": 0.8, "heightM": 4.0, "xMm": 750, "yMm": 500 },
        { "number": 3, "lengthM": 0.8, "heightM": 4.0, "xMm": 1250, "yMm": 500 } ] }
  ]
};
