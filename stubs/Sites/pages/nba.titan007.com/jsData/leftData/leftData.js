var arrArea = new Array();
arrArea[0] = [['欧洲赛事','Europe','3200',0,[[3004,'欧洲杯','歐洲杯','eucup',-1]]],];
arrArea[1] = [['美国','USA','3201',1,[[3001,'NBA','NBA','nba',1],[3002,'NBA季前赛','NBA季前賽','nbapre',3],[3003,'全明星赛','全明星賽','allstar',0]]],];
arrArea[2] = [['中国','China','3202',2,[[3005,'CBA季后赛','CBA季後賽','cbapo',2]]],];
arrArea[3] = [];
