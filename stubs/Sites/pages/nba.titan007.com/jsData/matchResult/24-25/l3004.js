var arrCup = [3004,'欧洲篮球锦标赛','歐洲籃球錦標賽','EuroBasket','EB','#003399','/files/sclass/3004.png','欧锦赛','2025','',-1,'A组','B组'];
