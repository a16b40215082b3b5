window.LSHU_DATA = {
  "source": { "sourceFixtures": 10, "occupiedPorts": 6 },
  "lshus": [
    { "id": "L1", "fullName": "ЛШУ-1", "rBlock": "R1", "cBlock": "C1", "planPosition": { "x": 0, "y": 0 }, "sourceRow": 1,
      "controllers": [
        { "id": "L1-K1", "number": 1, "segments": [
          { "portStart": 1, "portEnd": 2, "mode": "мульти до 3", "panelSegment": "1",
            "panel": { "fullPanel": "1/A3", "axes": "A", "rows": "1", "coordinate": "c1", "fixtureCount": 4, "totalLengthM": 6 } } ] } ] },
    { "id": "L2", "fullName": "ЛШУ-2", "rBlock": "R1", "cBlock": "C2", "planPosition": { "x": 12, "y": 0 }, "sourceRow": 2,
      "controllers": [
        { "id": "L2-K1", "number": 1, "segments": [
          { "portStart": 1, "portEnd": 3, "mode": "одна трубка", "panelSegment": "1",
            "panel": { "fullPanel": "2/B3", "axes": "B", "rows": "1", "coordinate": "c1", "fixtureCount": 3, "totalLengthM": 3 } } ] },
        { "id": "L2-K2", "number": 2, "segments": [
          { "portStart": 1, "portEnd": 1, "mode": "мульти до 3", "panelSegment": "1",
            "panel": { "fullPanel": "2/B4", "axes": "B", "rows": "2", "coordinate": "c1", "fixtureCount": 3, "totalLengthM": 2.4 } } ] } ] }
  ]
};
